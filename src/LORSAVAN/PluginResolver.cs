/*
 * Resolves URIs on the "plugins" and "plugin" hosts to a stream or a path string. For requests on
 * "plugins" without ReadWrite, it first asks a JBus backend for the content. A non-null reply is
 * returned directly for file URIs; for fw URIs it is written into a local file. File URIs matching
 * no cached plugin file are rewritten to a localhost URI and passed to the outer UrlResolver. The
 * rest walk the plugin or plugin-data folder segment by segment, and any failure ends in
 * FileNotFoundException.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using JBusType;
using JBusCore;

namespace LORSAVAN
{
    public class PluginResolver : UrlResolverHost
    {
        private PluginCache m_pluginCache;
        /// <summary>
        /// Outer resolver, used both to take rewritten localhost URIs and to supply the locale
        /// folder name.
        /// </summary>
        private UrlResolver m_resolver;
        /// <summary>
        /// Bridge used only for the "appBackend" call in Resolve.
        /// </summary>
        private JBusBridge m_jbus;

        public PluginResolver(PluginCache a_pluginCache, UrlResolver a_resolver)
            : base()
        {
            m_pluginCache = a_pluginCache;
            m_resolver = a_resolver;
            m_jbus = new JBusBridge("seraph");
        }

        public override string[] Host()
        {
            return new string[] { "plugins", "plugin" };
        }

		public async override Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			try
			{
				List<string> l_segments;

                JSON l_reply = new JSON();
                bool l_forceLocalResolve = false;

                if ((!a_opt.IsSet(UrlResolver.ResolveOptions.ReadWrite)) && (a_uri.Host == "plugins"))
                {
                    // The backend method is the request path prefixed with "/rd", e.g.
                    // "/rd/demo/a.js".
                    String l_method = "/rd" + a_uri.AbsolutePath;
                    List<JSON> l_args = new List<JSON>();
                    l_args.Add(new JSON(l_method));
                    l_reply = m_jbus.JCall("appBackend", l_args);

                    if (l_reply.getType() != JBusType.json_t.Null)
                    {
                        if (a_uri.Scheme == "file")
                        {
                            return new MemoryStream(l_reply.asBytes());
                        }
                        else
                        {
                            // Options are switched to CreateOrOpen and ReadWrite so that the reply
                            // can later be written into a local file. l_forceLocalResolve skips
                            // the cache lookup and handoff below.
                            a_opt = UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.ReadWrite;
                            l_forceLocalResolve = true;
                        }
                    }
                    
                    // Only file URIs go through this lookup, and only once the plugin file cache
                    // is ready. A path listed by a cached plugin stays on the local folder walk.
                    if (m_pluginCache.FileCacheReady && l_forceLocalResolve == false && a_uri.Scheme == "file")
                    {
                        foreach (Plugin p in m_pluginCache.Plugins)
                        {
                            json l_plugin_files = p.Files;
                            foreach (json fp in l_plugin_files)
                            {
                                // e.g. plugin Id "demo" with file "a.js" gives "/demo/a.js",
                                // compared against the whole absolute path.
                                String path = "/" + p.Id + "/" + (String)fp;
                                if (a_uri.AbsolutePath == path)
                                {
                                    l_forceLocalResolve = true;
                                    break;
                                }
                            }

                            if (l_forceLocalResolve == true)
                            {
                                break;
                            }
                        }

                        if (l_forceLocalResolve == false)
                        {
                            // Skip(2) drops the leading "/" and the plugin id segment. For
                            // "/demo/system/x.js" the rebuilt path is assembled from "fw_private/"
                            // and "x.js" on host localhost.
                            UriBuilder l_uriBuilder = new UriBuilder(a_uri);
                            l_uriBuilder.Host = "localhost";
                            l_uriBuilder.Path = "";
                            foreach (string seg in a_uri.Segments.Skip(2))
                            {
                                if (seg == "system/")
                                {
                                    l_uriBuilder.Path += "fw_private/";
                                }
                                else
                                {
                                    l_uriBuilder.Path += seg;
                                }
                            }
                            return await m_resolver.Resolve(l_uriBuilder.Uri, a_opt);
                        }
                    }
                }

				// Blocks until the plugin cache has loaded, before its folders are requested.
				m_pluginCache.waitForLoad();

				FWStorageFolder l_plugin_folder = null;

				// Any host other than "plugins" resolves under the plugin data folder.
				if (a_uri.Host == "plugins")
				{
					l_plugin_folder = await m_pluginCache.PluginDir();
				}
				else
				{
					l_plugin_folder = await m_pluginCache.PluginDataDir();
				}

				l_segments = a_uri.Segments.ToList();

				// Resetting i to -1 restarts the scan after each removal, so every "/" entry is
				// removed, including the leading root segment.
				for (int i = 0; i < l_segments.Count; i++ )
				{
					if (l_segments[i] == "/")
					{
						l_segments.RemoveAt(i);
						i = -1;
					}
				}

				// A first segment ending in "/" is treated as the plugin's own folder and
				// consumed.
				if ((l_segments.Count > 0) && (l_segments[0].EndsWith("/")))
				{
					l_plugin_folder = await resolveFolder(l_plugin_folder, l_segments[0], a_opt);

					l_segments.RemoveAt(0);
                }

                // A "system/" segment selects the folder named by the current locale. If that
                // folder throws FileNotFoundException, fw_private is used instead.
                if ((l_segments.Count > 0) && (l_segments[0] == "system/"))
                {
					bool l_bIsValid = true;

					try
					{
						l_plugin_folder = await resolveFolder(l_plugin_folder, m_resolver.Locale, a_opt);
					}
					catch (FileNotFoundException)
					{
						l_bIsValid = false;
					}

					if (l_bIsValid == false)
					{
						l_plugin_folder = await resolveFolder(l_plugin_folder, "fw_private", a_opt);
					}
                }
				
				// Open-only requests build the folder path as a string and fetch it in one call.
				// Other options resolve each intermediate folder through resolveFolder with the
				// same options.
				if (a_opt.IsSet(UrlResolver.ResolveOptions.OpenIfExists) || a_opt.IsSet(UrlResolver.ResolveOptions.ReadOnly))
				{
					String l_path = l_plugin_folder.Path;

					foreach (String seg in l_segments.Take(l_segments.Count - 1))
					{
						l_path += "/" + seg;
					}

					l_plugin_folder = await FWStorageFolder.GetFolderFromPathAsync(l_path);
				}
				else
				{
					foreach (String seg in l_segments.Take(l_segments.Count - 1))
					{
						l_plugin_folder = await resolveFolder(l_plugin_folder, seg, a_opt);
					}
				}

				String l_dbgPath = l_plugin_folder.Path;

				// fw directory requests return the folder path itself, with a trailing "/"
				// ensured, instead of opening a file.
				if ((a_uri.Scheme == "fw") && (isDirectory(a_uri.AbsolutePath)))
				{
					if (l_segments.Count > 0)
					{
						FWStorageFolder l_last_folder = await resolveFolder(l_plugin_folder, l_segments.Last(), a_opt);
						l_dbgPath = l_last_folder.Path;
					}

	                if (!isDirectory(l_dbgPath))
	                {
	                    l_dbgPath += "/";
	                }

					return UrlResolver.FromString(l_dbgPath, false);
				}

				FWStorageFile l_file = null;

				// If the file cannot be resolved, the error is swallowed and the path is just the
				// folder path plus the last segment name.
				try
				{
					l_file = await resolveFile(l_plugin_folder, l_segments.Last(), a_opt);
					l_dbgPath = l_file.Path;
				}
				catch (Exception)
				{
					if (l_segments.Count > 0)
					{
						l_dbgPath = l_dbgPath + "/" + l_segments.Last();
					}
				}

				if (a_uri.Scheme == "fw")
				{
					// Only backend-supplied content for the "plugins" host is copied into the
					// resolved file before its path is returned.
					if ((l_reply.getType() != JBusType.json_t.Null) && (a_uri.Host == "plugins"))
					{
						Stream l_stream = await l_file.OpenStreamForWriteAsync();
						await l_stream.WriteAsync(l_reply.asBytes(), 0, l_reply.asBytes().Length);
						l_stream.Dispose();
					}

					return UrlResolver.FromString(l_dbgPath, false);
				}

				if (a_uri.Scheme == "file")
				{
					if (a_opt.IsSet(UrlResolver.ResolveOptions.ReadWrite))
					{
						return await l_file.OpenStreamForWriteAsync();
					}

					return await l_file.OpenStreamForReadAsync();
				}
			}
			catch (Exception)
			{
            }

			// Reached on any swallowed exception and on schemes other than fw and file.
			throw new FileNotFoundException(String.Format("Unable to resolve ({0})", a_uri.AbsolutePath));
		}
    }
}
