/*
 * Maps "data" and "path" URLs onto storage folders through host resolvers that each scheme
 * registers. For a "data" URL, the tmp and local hosts open a read or write stream on the named
 * file inside the plugin cache's temporary or cache folder. For a "path" URL, they return a stream
 * built from the file's or folder's filesystem path instead of its contents. Any other scheme
 * yields an empty MemoryStream.
 */
using System;
using System.IO;

namespace LORSAVAN
{
    // ===========================================================================
    //data://

    public class DataResolver : UrlResolverScheme
    {
        public DataResolver()
        { }

        /// <summary>
        /// Registers the same hosts as PathResolver plus GlobalResourceResolver, so only "data"
        /// URLs can reach that host; the installation directory goes to AppResolver.
        /// </summary>
        public DataResolver(PluginCache a_pluginCache, UrlResolver a_resolver, String a_installDir)
        {
            addHost(new TmpResolver(a_pluginCache));
            addHost(new LocalResolver(a_pluginCache));
            addHost(new PluginResolver(a_pluginCache, a_resolver));
            addHost(new GlobalResourceResolver(a_pluginCache, a_resolver));
            addHost(new AppResolver(a_installDir));
        }

        public override string[] Scheme()
        {
            return new string[] { "data" };
        }
    }


    // ===========================================================================
    //path://

    public class PathResolver : UrlResolverScheme
    {
        public PathResolver()
        { }

        /// <summary>
        /// Builds the "path" scheme from the tmp, local, plugin and app hosts.
        /// </summary>
        public PathResolver(PluginCache a_pluginCache, UrlResolver a_resolver, String a_installDir)
        {
            addHost(new TmpResolver(a_pluginCache));
            addHost(new LocalResolver(a_pluginCache));
            addHost(new PluginResolver(a_pluginCache, a_resolver));
            addHost(new AppResolver(a_installDir));
        }

        public override string[] Scheme()
        {
            return new string[] { "path" };
        }
    }


    // ===========================================================================
    //tmp:///
    //path://tmp/

    public class TmpResolver : UrlResolverHost
    {
        PluginCache m_pluginCache;

        public TmpResolver(PluginCache a_pluginCache)
        {
            m_pluginCache = a_pluginCache;
        }

        public override string[] Host()
        {
            return new string[] { "tmp" };
        }

        /// <summary>
        /// The scheme picks the branch: "path" yields the location as text, "data" yields the
        /// file's contents as a stream.
        /// </summary>
        async public override System.Threading.Tasks.Task<System.IO.Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            // Blocks until the plugin cache has loaded, before TmpDir is requested.
            m_pluginCache.waitForLoad();

            if (a_uri.Scheme == "path")
            {
                String meta = "";

                FWStorageFolder folder = await m_pluginCache.TmpDir();

                //check if we just opened the folder
                if (isDirectory(a_uri.AbsolutePath))
                {
                    Uri a_uri2 = new Uri(a_uri.AbsoluteUri + Guid.NewGuid().ToString());
                    var file = await load(folder, a_uri2, UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.ReadWrite);
                    meta = Path.GetDirectoryName(file.Path) + "/";
                    // The probe file exists only to reveal its folder, so it is removed
                    // permanently once the path is read.
                    await file.DeleteAsync(FWStorageDeleteOption.PermanentDelete);
                }
                else
                {
                    // Non-directory paths are always created if missing and opened read-write
                    // here, whatever options the caller passed.
                    var file = await load(folder, a_uri, UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.ReadWrite);
                    meta = file.Path;
                }
                
                // Any "data:/" in the resolved path becomes "/" before the path is wrapped as a
                // stream.
                return UrlResolver.FromString(meta.Replace("data:/", "/"), false);
            }
            else if (a_uri.Scheme == "data")
            {
                var folder = await m_pluginCache.TmpDir();
                var file = await load(folder, a_uri, a_opt);

                // ReadWrite decides between a write stream and a read stream, and a_opt also
                // governs creation inside load.
                if (a_opt.IsSet(UrlResolver.ResolveOptions.ReadWrite))
                    return await file.OpenStreamForWriteAsync();
                else
                    return await file.OpenStreamForReadAsync();
            }

            // Schemes other than "path" and "data" resolve to an empty stream rather than failing.
            return new System.IO.MemoryStream();
        }
    }


    // ===========================================================================
    //local:///

    public class LocalResolver : UrlResolverHost
    {
        PluginCache m_pluginCache;

        public LocalResolver(PluginCache a_pluginCache)
        {
            m_pluginCache = a_pluginCache;
        }

        public override string[] Host()
        {
            return new string[] { "local" };
        }

        /// <summary>
        /// Same flow as TmpResolver, but on the cache folder and without waiting for the plugin
        /// cache to load.
        /// </summary>
        async public override System.Threading.Tasks.Task<System.IO.Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            if (a_uri.Scheme == "path")
            {
                String meta = "";

                FWStorageFolder folder = await m_pluginCache.CacheDir();

                //check if we just opened the folder
                if (isDirectory(a_uri.AbsolutePath))
                {
                    Uri a_uri2 = new Uri(a_uri.AbsoluteUri + Guid.NewGuid().ToString());
                    var file = await load(folder, a_uri2, UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.ReadWrite);
                    meta = Path.GetDirectoryName(file.Path) + "/";
                    await file.DeleteAsync(FWStorageDeleteOption.PermanentDelete);
                }
                else
                {
                    // Unlike the tmp host, the caller's options are passed through when loading a
                    // single file.
                    var file = await load(folder, a_uri, a_opt);
                    meta = file.Path;
                }

                return UrlResolver.FromString(meta.Replace("data:/", "/"), false);
            }
            else if (a_uri.Scheme == "data")
            {
                var folder = await m_pluginCache.CacheDir();
                var file = await load(folder, a_uri, a_opt);

                if (a_opt.IsSet(UrlResolver.ResolveOptions.ReadWrite))
                    return await file.OpenStreamForWriteAsync();
                else
                    return await file.OpenStreamForReadAsync();
            }

            // Unrecognised schemes get an empty stream, matching TmpResolver.
            return new System.IO.MemoryStream();
        }
    }

}
