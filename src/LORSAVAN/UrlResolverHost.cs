using System;
using System.IO;
using System.Threading.Tasks;
using JBusType;

namespace LORSAVAN
{
	/// <summary>
	/// Serves the host part of a URL for a scheme (UrlResolverScheme.addHost); the path is
	/// walked with the UrlResolverHelper members. A host that only opens streams gets reads and
	/// writes through them.
	/// </summary>
	public class UrlResolverHost : UrlResolverHelper
	{
		public virtual string[] Host()
		{
			return new[] { "" };
		}

		public virtual Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			return Task.FromResult<Stream>(new MemoryStream());
		}

		/// <summary>
		/// False, as for an unregistered host.
		/// </summary>
		public virtual json Stat(Uri a_uri)
		{
			return false;
		}

		public virtual async Task<json> ResolveGet(Uri a_uri, json a_opt)
		{
			Stream ms = await Resolve(a_uri, UrlResolver.ResolveOptions.OpenIfExists | UrlResolver.ResolveOptions.ReadOnly);
			ms.Seek(0, SeekOrigin.Begin);
			return UrlResolver.Stream2Byte(ms);
		}

		public virtual async Task<json> ResolveSet(Uri a_uri, json a_data, json a_opt)
		{
			using (Stream ms = await Resolve(a_uri, UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.ReadWrite))
			{
				byte[] data = a_data.ToBytes();
				ms.SetLength(0);
				ms.Write(data, 0, data.Length);
				await ms.FlushAsync();
			}

			return "";
		}
	}
}
