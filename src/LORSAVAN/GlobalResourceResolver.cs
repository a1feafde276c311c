/*
 * Redirects global-resource requests to the plugin that declares them. Resolve walks each cached
 * plugin's GlobalResourceFiles entries in order. Each entry's key is a wildcard pattern, and
 * WildcardToRegexBuilder.buildKey turns the request path into a lookup key for that entry's value
 * map. The first non-empty target is rewritten as a plugin-host URI under the plugin's id and
 * passed to the shared UrlResolver. If nothing matches, a FileNotFoundException is thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using JBusType;


namespace LORSAVAN
{
    /// <summary>
    /// フレームワークグローバルリソースリゾルバ
    /// 
    /// <para>
    /// プラグインが宣言したリソースマッピング情報を基に、
    /// UrlResolver 
    /// </para>
    /// </summary>
    public class GlobalResourceResolver : UrlResolverHost
    {
        PluginCache m_pluginCache;
        /// <summary>
        /// Resolver that receives the rewritten plugin-host URI and supplies the final stream.
        /// </summary>
        UrlResolver m_resolver;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="a_pluginCache"></param>
        public GlobalResourceResolver(PluginCache a_pluginCache, UrlResolver a_resolver)
        {
            m_pluginCache = a_pluginCache;
            m_resolver = a_resolver;
        }

        public override string[] Host()
        {
            return new string[] { PluginKeys.kTM_GLOBALRESOURCE_HOST };
        }

        public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            string path = a_uri.AbsolutePath;

            foreach (Plugin plugin in m_pluginCache.Plugins)
            {
                JBusType.json resmap = plugin.GlobalResourceFiles;

                foreach (jsonPair mapping in resmap)
                {

                    WildcardToRegexBuilder r = new WildcardToRegexBuilder(mapping.key);
                    string match;
                    // A path that does not fit this entry's pattern skips to the next entry rather
                    // than failing.
                    if (!r.buildKey(path, out match))
                        continue;

                    // A key that is absent from the entry's map also moves the search on.
                    if (!mapping.value.ContainsKey(match))
                        continue;

                    json j;
                    mapping.value.TryGetValue(match, out j);

                    // An empty or null target does not count as a match, so the search moves on to
                    // the next mapping with the request path unchanged.
                    string target = (string)j;
                    if (string.IsNullOrEmpty(target))
                        continue;

                    UriBuilder builder = new UriBuilder(a_uri);
                    builder.Host = PluginKeys.kTM_PLUGIN_HOST;
                    // For plugin id foo and target css/a.css, the path becomes foo/css/a.css.
                    // UriBuilder keeps the original scheme, port and query.
                    builder.Path = plugin.Id + "/" + target;
                    return await m_resolver.Resolve(builder.Uri, a_opt);
                }
            }
            // Reached only when no entry in any plugin yields a non-empty target.
            throw new FileNotFoundException(string.Format("プラグインスペック内 GlobalResourceFiles で指定されたリソースが見つかりませんでした。 ({0})", a_uri.AbsolutePath));
        }
    }
}
