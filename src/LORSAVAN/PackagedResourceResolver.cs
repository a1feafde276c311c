using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using LORSAVAN;
using System.Threading.Tasks;

namespace LORSAVAN
{
	/// <summary>Resource resolver using packageInfo
	/// </summary>
	public class PackagedResourceResolver : UrlResolverScheme
	{

		private PluginCache m_pluginCache;
		private RenneRa.Handler m_session;
		private UrlResolver m_resolver;

		//Platform and device
		private string m_platform;
		private string m_device;

		public PackagedResourceResolver( PluginCache a_pluginCache, UrlResolver a_resolver, string a_sessionId )
		{
			m_pluginCache = a_pluginCache;
			m_resolver = a_resolver;
			m_session = RenneRa.Handler.GetSessionHandler(a_sessionId);
			// Platform and device are read once, when the resolver is built, and every later
			// Resolve uses those cached values.
			m_platform = (string)m_session.JCall("getPlatform");
			m_device = (string)m_session.JCall("getDevice");
		}

		public override string[] Scheme()
		{
			return new string[] { "ppackage" };
		}

		/// <summary>
		/// Replaces the path segment 'mpackage' in the uriBuilder with the assets keyword,
		/// optionally followed by the resource locale.
		/// </summary>
		/// <param name="a_uri"></param>
		/// <param name="a_localized">whether the assets folder is followed by the locale</param>
		/// <returns></returns>
		private UriBuilder modifyUri(Uri a_uri, bool a_localized)
		{
			UriBuilder URIreplaced = new UriBuilder(a_uri)
			{
				Scheme = "file",
				Path = ""
			};
			// Segments[0] is the root "/" and is skipped. Each later segment keeps its trailing
			// '/', so concatenating them rebuilds the path.
			foreach (var segment in a_uri.Segments.Skip(1))	//The first segment contains the platform
			{
				if (segment == "mpackage/")
						{
						if (a_localized)
							URIreplaced.Path += "assets/" + m_resolver.Locale + "/";
						else
							URIreplaced.Path += "assets/";
						continue;
						}
				URIreplaced.Path += segment;
			}
			return URIreplaced;
		}

		/// <summary>
		/// Modified the lastSegmentData by adding '_platform'.  e.g  "app_windows.htm" instead of "app.htm"
		/// </summary>
		/// <param name="a_uri">this URI is used to obtain the path segments</param>
		/// <param name="lastSegmentData">The resource to be modified</param>
		/// <returns></returns>
		public static string modifyResourceSegment(Uri a_uri, string lastSegmentData)
		{
			//Exclude the last segment from this URL
			var pathSegments = a_uri.Segments.TakeWhile(elem => elem != a_uri.Segments.Last());
			var urlName = a_uri.Segments.Last();
			// The resource name must contain a '.'. Only the text before the first dot and the
			// text between the first and second dots are kept, so "app.min.js" with "_windows"
			// becomes "app_windows.min".
			var urlNamePath = urlName.Split(new char[] { '.' })[0];
			var urlNameFile = '.' + urlName.Split(new char[] { '.' })[1];
			var modifiedPathSegment = pathSegments
				//Add the correct path segments to the URI
				.Concat(new string[] { urlNamePath + lastSegmentData + urlNameFile });
			//Save the modified url
			string modifiedUrl = string.Join(string.Empty, modifiedPathSegment);
			return modifiedUrl;
		}
		
		public async override Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			// The a_uri will contain a path to one of these platforms. Most of these file types will be .html or assets
			// Path in file:  ppackage://native/platform/mpackage/framework/somejs.js
			// Path in file:  ppackage://<appname>/native/platform/mpackage/somejs.js

			string[] segments = a_uri.Segments;
			// Only a segment that is exactly "framework" matches, because every segment except the
			// last ends in '/' and Contains compares whole elements.
			if ( segments.Contains("framework")) 
			{
				string resourceName = "app.htm";

				Dictionary<string, string> devicePlatform = new Dictionary<string, string>() {
					{ "android", "app_android.htm" },
					{ "ios", "app_android.htm" },
					{ "native", "app.htm" }
					};

				if (devicePlatform.ContainsKey(m_platform))
					resourceName = devicePlatform[m_platform];

				UriBuilder host = new UriBuilder(a_uri)
				{
					Scheme = "file"
				};

				if (a_uri.Host == "native")
				{
					UriBuilder URIreplaced = new UriBuilder(a_uri)
					{
						Host = "/platform/native/" + a_uri.Host,
						Scheme = "file"
					};

					URIreplaced.Path = "";
					// Every segment is copied except the last, which is then replaced by the
					// platform-specific page name.
					for (int i = 0; i < (segments.Length - 1); ++i)
					{
						URIreplaced.Path += segments[i];
					}
					URIreplaced.Path += resourceName;

					return await m_resolver.Resolve(URIreplaced.Uri, a_opt);
				}
				else	//This must be an external application
				{
					host.Host = "/platform";
					host.Path = "";

					// TakeWhile stops at the first segment equal to the last one. If an earlier
					// directory segment has the same text, later segments are dropped as well.
					var pathSegments = a_uri.Segments.TakeWhile(elem => elem != a_uri.Segments.Last());
					string appName = string.Join(string.Empty, a_uri.Segments.Take(1).Skip(1));
					//bulid new URI
					foreach (var segment in pathSegments.Skip(1))
						appName += segment;
					host.Path += appName + resourceName;
					return await m_resolver.Resolve(host.Uri, a_opt);
				}
			}
			else if(a_uri.AbsolutePath.Contains("assets"))
			{
				bool includeLocale = true;
				var modifiedUri = modifyUri(a_uri, includeLocale);

				//Check if the resource is found with the resource locale. if not then try without
				try
				{
					return await m_resolver.Resolve(modifiedUri.Uri, a_opt);
				}
				catch(System.IO.FileNotFoundException fileNotFoundException )
				{
					includeLocale = false;
				}
				// This always holds here, because the try either returns or sets includeLocale to
				// false.
				if (!includeLocale)
				{
					//Finally retry by excluding the locale.
					modifiedUri = modifyUri(a_uri, includeLocale);
					return await m_resolver.Resolve(modifiedUri.Uri, a_opt);
				}
			}
			else
			{
				List<string> supportedPlatforms = new List<string> { "native" };
				// The device's own platform is tried before "native". When the platform already is
				// "native" it is not inserted, so no combination is tried twice.
				if (m_platform != "native")
					supportedPlatforms.Insert(0, m_platform);

				// The order sets the priority: "native", then the resolver locale, then "en-us".
				// On "windows" with locale "de-de" the first attempt is platform/windows/native/,
				// and platform/native/en-us/ is the last of six.
				List<string> supportedLocales = new List<string> { "native", m_resolver.Locale };
				//In some cases there is different capitalization between the resource locale
				//and this modified resource locale.
				if (m_resolver.Locale.ToLower() != "en-us")
					supportedLocales.Add("en-us");

				//Loop over all supported platforms and all supported locales.
				foreach (string platform in supportedPlatforms)
				{
					foreach (string locale in supportedLocales)
					{

						UriBuilder modifiedURI = new UriBuilder(a_uri);
						modifiedURI.Scheme = "file";
						modifiedURI.Path = "";

						var segs = a_uri.Segments;	//this object is expensive.
						//Reconstruct the URI by inserting the platform and locale between the inner package and the resource
						if (a_uri.Host == "native")
						{
							//e.g. 'native/native/app.htm'
							var innerPackage = string.Join(string.Empty, a_uri.Segments.Skip(1).Take(1));
							innerPackage += "platform/" + platform + "/" + locale + "/";

							foreach (var segment in segs.Skip(2))
							{
								innerPackage += segment;
							}
							modifiedURI.Path += innerPackage;
						}
						else  //This is an external application
						{
							modifiedURI.Host = "/platform";
							string innerPackage = string.Join(string.Empty, a_uri.Segments.Skip(1).Take(1));
							//e.g. exampleApp/platform/...
							innerPackage += "platform/" + platform + "/" + locale + "/";

							foreach (var segment in segs.Skip(2))
							{
								innerPackage += segment;
							}
							modifiedURI.Path += innerPackage;
						}
						//attempt to resolve the modified URI
						try
						{
							return await m_resolver.Resolve(modifiedURI.Uri, a_opt);
						}
						catch
						{
						}
					}
				}
			}
			// Reached when every platform and locale combination fails, and also when the path has
			// no "assets" segment in it. Failures from the framework branch are not caught here
			// and go straight to the caller.
			throw new InvalidOperationException(string.Format("Resource '{0}' not found for any combination of platform and locale.", a_uri));
		}
	}
}
