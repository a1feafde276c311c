/*
 * Keeps a table from host name to host handler and sends each resolve, stat, get and set for a URL
 * to the handler registered for its host. When no handler matches, Resolve returns an empty
 * MemoryStream and Stat returns false. ResolveGet and ResolveSet then fall back to the virtual
 * Resolve, reading the whole stream into bytes or overwriting it with the data. A subclass that
 * overrides Resolve therefore changes that fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using JBusType;

namespace LORSAVAN
{
	/// <summary>
	/// Routes requests to the handler registered for a URL's host name; a URL's host comes
	/// lower-cased, so names are compared without case.
	/// </summary>
	public class UrlResolverScheme : UrlResolverHelper
	{
		protected Dictionary<string, UrlResolverHost> m_hosts = new Dictionary<string, UrlResolverHost>(StringComparer.OrdinalIgnoreCase);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual string[] Scheme()
		{
			// The base list holds only an empty string, and subclasses override it to name the URL
			// schemes they serve.
			return new []{ "" };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual UrlResolverHost getHost( string hostScheme )
		{
			if ( m_hosts.ContainsKey( hostScheme ) )
			{
				return m_hosts[hostScheme];
			}

			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool hasHost( string a_host )
		{
			bool ret = m_hosts.ContainsKey( a_host );

			return ret;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void removeHost( string a_host )
		{
			// Remove the host resolver
			m_hosts.Remove( a_host );
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			if ( m_hosts.ContainsKey(a_uri.Host) )
			{
				var stream = await m_hosts[a_uri.Host].Resolve(a_uri, a_opt);

				return stream;
			}
			
			return new MemoryStream();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual json Stat(Uri a_uri)
		{

			if ( m_hosts.ContainsKey( a_uri.Host ) )
			{
				json res = m_hosts[a_uri.Host].Stat(a_uri);

				return res;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void addHost(UrlResolverHost a_host)
		{
			string[] l_hostScheme = a_host.Host();

			foreach (var scheme in l_hostScheme)
			{
				// A name that is already registered keeps its first handler, and the later handler
				// is skipped for that name without error.
				if (!m_hosts.ContainsKey(scheme))
				{
					FWLogger.Logger.Info("adding host: " + scheme );
					m_hosts.Add(scheme, a_host);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual async Task<json> ResolveGet(Uri a_uri, json a_opt )
		{
			if (m_hosts.ContainsKey(a_uri.Host))
			{
				return await m_hosts[a_uri.Host].ResolveGet( a_uri, a_opt );
			}

			Stream ms = await Resolve(a_uri, UrlResolver.ResolveOptions.OpenIfExists | UrlResolver.ResolveOptions.ReadOnly );
			// Rewinding makes the copy start at byte 0, whatever position the resolved stream is
			// at.
			ms.Seek( 0, SeekOrigin.Begin );

			return UrlResolver.Stream2Byte( ms );
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual async Task<json> ResolveSet(Uri a_uri, json a_data, json a_opt )
		{
			if (m_hosts.ContainsKey(a_uri.Host))
			{
				return await m_hosts[a_uri.Host].ResolveSet( a_uri, a_data, a_opt );
			}

			Stream ms = await Resolve(a_uri, UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.ReadWrite );
			// Truncating first makes the write replace the old content instead of overlaying its
			// start, e.g. 3 bytes written over 10 leave 3, not 10.
			ms.SetLength( 0 );

			var data = a_data.ToBytes();
			
			ms.Write( data, 0, data.Length );
			ms.Flush();

			await ms.FlushAsync();

			ms.Dispose();

			// Dispose closes the stream before returning, and success is reported as an empty
			// string.
			return "";
		}
	};
}
