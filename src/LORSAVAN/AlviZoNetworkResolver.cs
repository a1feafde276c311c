/*
 * Chooses a network stream by URL scheme: unix and unixs URLs open a listening server stream, and
 * tcp and tcps URLs open a client stream, each tied to the session id given at construction.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace LORSAVAN
{
	public class AlviZoNetworkResolver : UrlResolverScheme
	{
		string sessionId;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public AlviZoNetworkResolver( string a_sessionId )
		{
			sessionId = a_sessionId;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string[] Scheme()
		{
			return new []{ "tcp", "tcps", "unix", "unixs" };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			switch (a_uri.Scheme.ToLower())
			{
				case "unix":
				case "unixs":
				{
					return new FWNetworkStreamServer( a_uri, a_opt, sessionId );
				}
				case "tcp":
				case "tcps":
				{
					return new FWNetworkStreamClient( a_uri, a_opt, sessionId );
				}
			}

			// Any other scheme yields null, and the host table of the base class is never
			// consulted.
			return null;
		}
	}
}
