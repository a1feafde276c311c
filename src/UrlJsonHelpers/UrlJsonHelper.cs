/*
 * Helpers that split a URI into path segments and query pairs, and that read or write a value at a
 * key path inside a JSON object tree. Segments from GetPathSegments or SplitPath can serve as the
 * key list, where each segment names one object member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using LORSAVAN;
using JBusType;
using JsonValue = JBusType.json;

namespace UrlJsonHelpers
{
	internal class UrlJsonHelper
	{
		public static List<string> GetPathSegments(Uri uri)
		{
			return SplitPath(uri.AbsolutePath);
		}

		public static List<string> SplitPath(string path)
		{
			// Empty and whitespace-only segments are dropped, so "/a//b/" gives ["a","b"] and "/"
			// gives an empty list.
			var j = path.Split('/').ToList();
			j.RemoveAll(k => String.IsNullOrWhiteSpace(k));

			return j;
		}

		public static Dictionary<string, string> ParseQuery(Uri uri)
		{
			// Without a query, this returns a new empty dictionary.
			if (!String.IsNullOrEmpty(uri.Query))
				return UrlResolver.ParseQueryString(uri.Query);
			else
				return new Dictionary<string, string>();
		}

		/// <summary>
		/// JSON パス解析
		/// </summary>
		/// <param name="root"></param>
		/// <param name="path"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static bool TryGetNestedValue(JBusType.json root, List<string> path, out JBusType.json value)
		{
			// An empty path addresses the root itself.
			if (path.Count == 0)
			{
				value = root;
				return true;
			}
			var json = root;
			for (int i = 0; i < path.Count - 1; i++)
			{
				// Each intermediate step must be an object holding the key, and any other value
				// ends the lookup with false.
				if (json.getType() == JBusType.json_t.Object && json.ContainsKey(path[i]))
					json = json[path[i]];
				else
				{
					value = null;
					return false;
				}
			}
			if (json.getType() == JBusType.json_t.Object && json.ContainsKey(path.Last()))
			{
				value = json[path.Last()];
				return true;
			}
			else
			{
				value = null;
				return false;
			}
		}

		/// <summary>
		/// ＪＳＯＮアクセス
		/// </summary>
		/// <param name="root"></param>
		/// <param name="path"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static JsonValue SetNestedValue(JBusType.json root, List<string> path, JBusType.json value)
		{
			// A non-object root is replaced by a fresh object, which discards its content, so
			// callers must use the returned root.
			if (root.getType() != JBusType.json_t.Object)
				root = new JBusType.json(JBusType.json_t.Object);

			var p = root;
			var jj = p;
			for (int i = 0; i < path.Count; i++)
			{
				// An existing non-object member on the path is replaced by an empty object under
				// the previous key. At i = 0, p is the root, which is already an object, so
				// path[-1] is never read.
				if (p.getType() != JBusType.json_t.Object)
				{
					jj.Add(path[i - 1], new JBusType.json(JBusType.json_t.Object));
					p = jj[path[i - 1]];
				}

				if (!p.ContainsKey(path[i]))
					p.Add(path[i], new JBusType.json(JBusType.json_t.Object));

				jj = p;
				p = p[path[i]];
			}

			// jj is the parent of the last segment, so the empty object just created there is
			// overwritten. For ["a","b"] the result is {"a":{"b":value}}. An empty path makes
			// Last() throw.
			jj[path.Last()] = value;
			return root;
		}
	}
}
