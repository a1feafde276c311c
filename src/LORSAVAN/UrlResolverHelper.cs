/*
 * Resolves a Uri to a storage file under a given folder: load drops the leading segment (and one
 * more when the folder path starts with "AppData/" and more than one segment remains), resolves
 * every remaining segment but the last as a folder, then resolves the last as a file. Each segment
 * is checked, unescaped, then created or opened according to the resolve options. Failures are
 * logged and rethrown. getFullpath builds a slash-separated path from a parent folder and the
 * Uri's segments.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using LORSAVAN;
using LORSAVANLogger;

namespace LORSAVAN
{
	public class UrlResolverHelper
	{
		protected async Task<FWStorageFolder> resolveFolder(FWStorageFolder a_folder,
															string name,
															UrlResolver.ResolveOptions a_opt)
		{
			if (name.Length == 0 || name == "/" || name == "\\")
			{
				return a_folder;
			}
			// Checking before unescaping the name means an escaped "%2E%2E" is still rejected as
			// "..".
			checkSegmentName(name);
			name = Uri.UnescapeDataString(name);
			// Options are tested in this order, so if several flags are set the first match wins;
			// with none set, an ArgumentException is thrown.
			if (a_opt.IsSet(UrlResolver.ResolveOptions.CreateIfNotExist))
			{
				return await a_folder.CreateFolderAsync(name, FWCreationCollisionOption.FailIfExists);
			}
			else if (a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen))
			{
				return await a_folder.CreateFolderAsync(name, FWCreationCollisionOption.OpenIfExists);
			}
			else if (a_opt.IsSet(UrlResolver.ResolveOptions.OpenIfExists))
			{
				return await a_folder.GetFolderAsync(name);
			}
			throw new ArgumentException("ドライバの登録を解除できません。", "urlオプションエラー");
		}

		protected async Task<FWStorageFile> resolveFile(FWStorageFolder a_folder,
														string name,
														UrlResolver.ResolveOptions a_opt)
		{
			checkSegmentName(name);
			name = Uri.UnescapeDataString(name);
			if (a_opt.IsSet(UrlResolver.ResolveOptions.CreateIfNotExist))
			{
				return await a_folder.CreateFileAsync(name, FWCreationCollisionOption.FailIfExists);
			}
			else if (a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen))
			{
				return await a_folder.CreateFileAsync(name, FWCreationCollisionOption.OpenIfExists);
			}
			else if (a_opt.IsSet(UrlResolver.ResolveOptions.OpenIfExists))
			{
				return await a_folder.GetFileAsync(name);
			}
			throw new ArgumentException("ドライバの登録を解除できません。", "urlオプションエラー");
		}

		protected async Task<FWStorageFile> load(FWStorageFolder a_folder, Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			try
			{
				FWStorageFolder folder = a_folder;
				List<string> segments = new List<string>(a_uri.Segments);
				//先頭がAppData/以下
				segments.RemoveAt(0);
				//配置フォルダの上階層を指定した場合は強制的に補正
				if (folder.Path.StartsWith("AppData/") && segments.Count > 1) {
					segments.RemoveAt(0);
				}
							
				// This resolves all segments but the last as folders. If no segments remain,
				// Take(-1) yields nothing and Last() throws, which the catch blocks log and
				// rethrow.
				foreach (var sg in segments.Take(segments.Count() - 1))
				{
					folder = await resolveFolder(folder, sg, a_opt);
				}
				return await resolveFile(folder, segments.Last(), a_opt);
			}
			catch (System.IO.IOException e)
			{
				FWLogger.Logger.Warning(
					e.Message,
					"",
					"fw5jbrowser.rvipBkvhAT(1102)",
					"UrlResolverHelper.cs",
					80);
				// A bare throw rethrows the original exception, so the caller still sees its type
				// and stack trace.
				throw;
			}
			catch (Exception e)
			{
				FWLogger.Logger.Warning(
					e.Message,
					"",
					"fw5jbrowser.rvipBkvhAT(1102)",
					"UrlResolverHelper.cs",
					85);
				throw;
			}
		}

		private static void checkSegmentName(string segment)
		{
			// The trailing "/" that Uri.Segments leaves on folder segments is dropped first, so
			// "a/" passes the check.
			string part = segment.EndsWith("/") ? segment.Substring(0, segment.Length - 1) : segment;
			part = Uri.UnescapeDataString(part);
			if (part == "." || part == ".." || part.IndexOfAny(new[] { '/', '\\' }) >= 0)
			{
				throw new ArgumentException("invalid path segment", "name");
			}
		}

		protected bool isDirectory(string uri)
		{
			// An empty string makes this index -1 and throws.
			char c = uri[uri.Length - 1];
			return (c == '\\' || c == '/');
		}

		protected string getFullpath(Uri a_uri, string a_parentfolder) {
			List<string> segments = new List<string>(a_uri.Segments);
			// If no segments remain, a_parentfolder is returned unchanged.
			segments.RemoveAt(0); // rootを取り除く
			string basePath = a_parentfolder;
			if (segments.Count > 0)
			{
				basePath = basePath.Replace("/", "\\");
				basePath = basePath + "\\";
				foreach (var segment in segments.Take(segments.Count()))
				{
					// A segment is appended only if basePath does not start with it. For example,
					// "root/data" with segments "/", "a/", "b.txt" gives "root/data/a/b.txt".
					if (basePath.IndexOf(segment) != 0)
					{
						basePath = basePath + segment;
					}
				}
				basePath = basePath.Replace("\\", "/");
			}
			return basePath;
		}

	}
}
