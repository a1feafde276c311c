using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenneRa;
using System.Linq;
using JBusType;
using JBusCore;
using StringDecoder = StringTable.StringDecoder;

namespace LORSAVAN
{
    /// <summary>
    /// The base constructor gets the session id and namespace from the constructor's arguments,
    /// plus two fixed flags whose meaning lives in the base class.
    /// </summary>
    public class PluginCache : RenneRa.JsonRpcService
    {
        /// <summary>
        /// Taken once from the session id; all file and state calls in this class go through it,
        /// and its SessionId is handed to every Plugin built here.
        /// </summary>
        private readonly Handler m_handler;
        /// <summary>
        /// Random per instance and read only by TmpDirPath, so two instances over the same app
        /// folder get different temporary folders.
        /// </summary>
        private readonly Guid m_nonce;
        /// <summary>
        /// Package type this cache serves: plugins are filtered by comparing it with Plugin.Types,
        /// and with the 5578 suffix it forms the manifest and repository keys. Set in the
        /// constructor and re-read by reset.
        /// </summary>
        private string m_target_pkg_type;
        private readonly FWStorageFolder m_appDir;

        /// <summary>
        /// JSON object read by LoadLocalState from the state file named by 4130.
        /// CheckCacheIntegrity stamps the current cache id into it and savePluginsToDisk writes it
        /// back to that same file.
        /// </summary>
        private JBusType.json m_FWDTD;
        /// <summary>
        /// Set at the end of LoadLocalState whether or not the read worked, so the file is read at
        /// most once per instance.
        /// </summary>
        private bool m_bFWDTD = false;
        /// <summary>
        /// Starts true and is cleared by LoadLocalState when no state file could be read and the
        /// fallback call returns a non-empty result; CheckCacheIntegrity issues its cleanup calls
        /// only while it is still true.
        /// </summary>
        private bool m_existPluginJson = false;
        /// <summary>
        /// Result of the boolean query on 5826 made by InitializePlugins; it selects the
        /// initialisation branch and decides which writes savePluginsToDisk performs.
        /// </summary>
        private bool m_hasLicense = false;
        /// <summary>
        /// Cleared when the loaded state lacks the 4048 key, which makes CheckCacheIntegrity treat
        /// the cache as stale even when the stored id matches.
        /// </summary>
        private bool m_bHasType = true;

        /// <summary>
        /// Null until ApplyPlugins uninstalls the plugin whose Id equals 23088, after which it
        /// holds that plugin's JSON form; getUserdataSettings returns it unchanged.
        /// </summary>
        private JBusType.json m_widgetList;
        /// <summary>
        /// Maps plugin id to a package path string. Filled by addPluginPkg, replaced wholesale by
        /// LoadPluginsFromManifest, or derived from Location and Archive after Plugin.Load;
        /// savePluginsToDisk stores it under 3604.
        /// </summary>
        private JBusType.json m_pluginPkgs;
        /// <summary>
        /// Set only by LoadLocalState, when the state file carries the 4048 key; getTipsCacheId
        /// reads a stored cache id only while this is true.
        /// </summary>
        private bool m_bExisted = false;

        /// <summary>
        /// Array cache for getDTDLanguageList; a value of array type means it has already been
        /// built.
        /// </summary>
        private JBusType.json m_QmlLang;
        /// <summary>
        /// Object cache for getDTDPluginList; a value of object type means it has already been
        /// built.
        /// </summary>
        private JBusType.json m_allDTDStrings;
        /// <summary>
        /// Per-key cache for getAllLocaleString, so the bridge is asked once per key.
        /// </summary>
        private JBusType.json m_WidgetLang;

        /// <summary>
        /// Gate with initial count 0 and maximum 1: the Initialized setter releases its single
        /// permit and waitForLoad takes it and puts it back.
        /// </summary>
        private readonly SemaphoreSlim m_fw5_Initialized = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Current cache id; empty until getTipsCacheId fills it. ApplyPlugins can replace it with
        /// a new Guid, and the id names the per-id folder that resetLocalCache and ApplyPlugins
        /// remove.
        /// </summary>
        private string m_fw5_tipsCacheId;
        /// <summary>
        /// Holds the manifest path after LoadPluginsFromManifest has built every entry from it.
        /// </summary>
        private string m_fw5_pkgServer;
        /// <summary>
        /// Built lazily by getMemCacheFilePath and reset to empty by reload, which forces it to be
        /// rebuilt from the current cache id.
        /// </summary>
        private string m_fw4_memCacheFilePath;
        /// <summary>
        /// True when getTipsCacheId had to invent an id instead of reading one. resetLocalCache
        /// then skips its removal call, and ApplyPlugins uses it to decide whether to rotate the id
        /// before clearing it.
        /// </summary>
        private bool m_fw5_mustUpdate = false;
        /// <summary>
        /// Read from the handler by StartUpdate; setUpdateStatus passes it to the 5148 call when
        /// non-empty and then sets it to null.
        /// </summary>
        private string m_currentPackage;
        /// <summary>
        /// Same life cycle as m_currentPackage: set by StartUpdate, consumed and nulled by
        /// setUpdateStatus.
        /// </summary>
        private string m_TargetServer;
        /// <summary>
        /// Set when plugins are installed, either at startup because the memory cache file was
        /// missing or by the full install path in ApplyPlugins; it makes savePluginsToDisk rewrite
        /// its files.
        /// </summary>
        private bool m_fw4_mustUpdate = false;
        /// <summary>
        /// Lock shared by StartUpdate and WriteRepositoryConfig; Monitor locks are re-entrant, so a
        /// thread that already holds it does not block on the nested lock.
        /// </summary>
        private object m_executeInstall = new object();
        private bool m_FileCacheReady = false;
        /// <summary>
        /// Becomes true at the very end of InitializePlugins, after both branches, and false at the
        /// start of reload.
        /// </summary>
        public bool FileCacheReady
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_FileCacheReady; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_FileCacheReady = value; }
        }

        /// <summary>
        /// Gives the JSON holders their starting types, takes the session handler and a fresh
        /// nonce, and chooses the package type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PluginCache(FWStorageFolder a_appDir, 
                           string a_jsonrpcSessionId = "", 
                           string a_ns = "PLUGINCACHE")
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            m_FWDTD = new JBusType.json(JBusType.json_t.Object);
            m_existPluginJson = true;
            m_bHasType = true;

            m_widgetList = new JBusType.json(JBusType.json_t.Null);
            m_pluginPkgs = new JBusType.json(JBusType.json_t.Object);
            m_WidgetLang = new JBusType.json(JBusType.json_t.Object);

            m_fw5_tipsCacheId = "";
            m_fw5_pkgServer = "";
            m_fw4_memCacheFilePath = "";

            m_FileCacheReady = false;

            this.m_appDir = a_appDir;
            m_handler = Handler.GetSessionHandler(a_jsonrpcSessionId);
            m_nonce = Guid.NewGuid();

            // Uses the configured package type when key 2720 exists, otherwise the fixed default
            // from 2744.
            if (AppConfig.exists(StringDecoder.rvipBkvhAT(2720)))
            {
                this.m_target_pkg_type = (string)AppConfig.get(StringDecoder.rvipBkvhAT(2720));
            }
            else
            {
                this.m_target_pkg_type = StringDecoder.rvipBkvhAT(2744);
            }

            // Starts empty; InitializePlugins replaces the list and ApplyPlugins changes it in
            // place.
            Plugins = new List<Plugin>();
        }

        /// <summary>
        /// The list object also serves as the lock for readers and for ApplyPlugins; because
        /// InitializePlugins assigns a new list, code that locks it locks whichever list is current
        /// at that moment.
        /// </summary>
        private List<Plugin> m_plugins;
        public List<Plugin> Plugins
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_plugins; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_plugins = value; }
        }


        /// <summary>
        /// Initialized is set at the start of InitializePlugins, so a call made while another
        /// initialisation is already running returns at once without waiting for it to finish.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task LoadCache()
        {
            if (!this.Initialized)
                await InitializePlugins();
        }

        /// <summary>
        /// Appends a fixed piece and the nonce, formatted with the 2768 format string, to the app
        /// folder path; the result is stable for this instance and differs between instances.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string TmpDirPath()
        {
            string dir = m_appDir.Path + StringDecoder.rvipBkvhAT(2754) + m_nonce.ToString(StringDecoder.rvipBkvhAT(2768));
            return dir;
        }

        /// <summary>
        /// Each of these four helpers passes the matching *Path string to
        /// FWStorageFolder.CreateFolderFromPathAsync; the path rules live in the *Path methods.
        /// </summary>
        public Task<FWStorageFolder> TmpDir()
        {
            return FWStorageFolder.CreateFolderFromPathAsync(TmpDirPath());
        }

        public Task<FWStorageFolder> CacheDir()
        {
            return FWStorageFolder.CreateFolderFromPathAsync(CacheDirPath());
        }

        public Task<FWStorageFolder> PluginDir()
        {
            return FWStorageFolder.CreateFolderFromPathAsync(PluginDirPath());
        }

        public Task<FWStorageFolder> PluginDataDir()
        {
            return FWStorageFolder.CreateFolderFromPathAsync(PluginDataDirPath());
        }

        /// <summary>
        /// Blocks until the plugins are initialized.
        /// </summary>
        public void waitForLoad()
        {
            // Blocks until the Initialized setter has released the permit, then gives it back at
            // once so later callers also pass; because the setter runs at the start of
            // InitializePlugins, this returns before initialisation has finished.
            m_fw5_Initialized.Wait();
            m_fw5_Initialized.Release();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string CacheDirPath()
        {
            // Fixed suffix under the app folder passed to the constructor.
            string cache_dir = m_appDir.Path + StringDecoder.rvipBkvhAT(2774);
            return cache_dir;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string AppDirPath()
        {
            // Folder of the executing assembly, which can differ from the app folder given to the
            // constructor.
            string app_dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location );
            return app_dir;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool addPluginPkg(string id, string pkg)
        {
            // Overwrites any earlier path for the same id and returns true in every case; the map
            // is persisted only when savePluginsToDisk writes it.
            m_pluginPkgs[id] = (json)pkg;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string getPluginPkg(string id)
        {
            // An unknown id gives an empty string, never null.
            if (m_pluginPkgs.ContainsKey(id))
                return (string)m_pluginPkgs[id];
            return "";
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public json getDTDLanguageList()
        {
            // Built once under lock(this) and reused afterwards, so plugins added later are not
            // reflected in the cached array.
            lock (this)
            {
                if (m_QmlLang.getType() == json_t.Array)
                    return m_QmlLang;

                m_QmlLang = new json(json_t.Array);
                // Only the first plugin, in list order, whose metadata has key 2790 is examined;
                // the return inside the loop stops the walk after it.
                foreach (var plugin in Plugins)
                {
                    json metadata = plugin.Metadata;
                    if (metadata.ContainsKey(StringDecoder.rvipBkvhAT(2790)))
                    {
                        json files = plugin.Files;
                        foreach (json a in files)
                        {
                            string filename = (string)a;
                            string prefix = StringDecoder.rvipBkvhAT(2808);
                            string postfix = StringDecoder.rvipBkvhAT(2828);
                            // Only file names that carry both the prefix and the postfix count;
                            // others are ignored.
                            if (filename.StartsWith(prefix) && filename.EndsWith(postfix))
                            {
                                // Takes the part of the name between prefix and postfix: the
                                // length is the name length minus both affix lengths, so with
                                // affixes of 4 and 5 characters a 12-character name yields 3
                                // characters, read from the fixed start index.
                                string lang = filename.Substring(8, filename.Length - prefix.Length - postfix.Length);
                                m_QmlLang.push_back((json)lang);
                            }
                        }
                        return m_QmlLang;
                    }
                }

                // No plugin had key 2790, so the empty array is cached and returned.
                return m_QmlLang;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public json getDTDPluginList()
        {
            // Built once under lock(this); later calls return the same object without looking at
            // Plugins again.
            lock (this)
            {
                if (m_allDTDStrings.getType() == json_t.Object)
                    return m_allDTDStrings;

                m_allDTDStrings = new json(json_t.Object);

                json vplugins = new json(json_t.Array);
                List<Plugin> p_plugins = new List<Plugin>();
                // Plugins whose metadata has 2856 set to true are set aside for the second list
                // and skipped here; the rest are listed by Id when they have key 2790.
                foreach (var plugin in Plugins)
                {
                    json metadata = plugin.Metadata;
                    if (metadata.ContainsKey(StringDecoder.rvipBkvhAT(2856)) && (bool)plugin.Metadata[StringDecoder.rvipBkvhAT(2856)])
                    {
                        p_plugins.Add(plugin);
                        continue;
                    }
                    if (metadata.ContainsKey(StringDecoder.rvipBkvhAT(2790)))
                    {
                        vplugins.push_back((json)plugin.Id);
                    }
                }

                // Example: A has only 2790, B has 2856 true and 2790, C has 2856 false and no
                // 2790; the result is 2896: [A] and 2914: [B], and C appears in neither list.
                m_allDTDStrings[StringDecoder.rvipBkvhAT(2896)] = vplugins;

                json pplugins = new json(json_t.Array);
                foreach (var plugin in p_plugins)
                {
                    if (plugin.Metadata.ContainsKey(StringDecoder.rvipBkvhAT(2790)))
                    {
                        pplugins.push_back((json)plugin.Id);
                    }
                }

                // Key 2914 is added whenever any plugin had 2856 true, even if none of them
                // carries 2790, in which case its array is empty.
                if (p_plugins.Count() > 0)
                {
                    m_allDTDStrings[StringDecoder.rvipBkvhAT(2914)] = pplugins;
                }

                return m_allDTDStrings;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public json getAllLocaleString(string key)
        {
            // The lock is held during the bridge call, so concurrent lookups wait for it; if the
            // call throws, nothing is stored and the next request for that key tries again.
            lock (this)
            {
                if (m_WidgetLang.ContainsKey(key))
                {
                    return m_WidgetLang[key];
                }
                var jsonBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));
                // Whatever the bridge returns for the key is cached as is, including empty
                // results.
                m_WidgetLang[key] = (json)jsonBridge.JCall(StringDecoder.rvipBkvhAT(2934), new List<JBusType.JSON> { new JBusType.JSON(key) });
                return m_WidgetLang[key];
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool cacheInfoReady()
        {
            // Reflects only what LoadLocalState found, so it stays false until that method has run
            // and found the 4048 key.
            return m_bExisted;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<json> LoadLocalState()
        {
            // Returns the earlier result, even an empty one from a failed read, without touching
            // the handler again.
            if (m_bFWDTD)
                return m_FWDTD;

            try
            {
                bool loaded = false;
                try
                {
                    // Any failure inside this inner block is swallowed and leaves loaded false,
                    // which leads to the fallback call below.
                    bool exists = (bool)m_handler.JCall(StringDecoder.rvipBkvhAT(3486), StringDecoder.rvipBkvhAT(4130));
                    if (exists)
                    {
                        m_FWDTD = await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(4130), StringDecoder.rvipBkvhAT(3564));
                        // A state file without the 4048 key still counts as loaded, but it clears
                        // m_bHasType and leaves m_bExisted false, so getTipsCacheId will generate
                        // a new id.
                        if (!m_FWDTD.ContainsKey(StringDecoder.rvipBkvhAT(4048)))
                            m_bHasType = false;
                        else
                            m_bExisted = true;
                        loaded = true;
                    }
                }
                catch
                {
                }

                // Fallback when the state file was absent or unreadable; a non-empty result clears
                // m_existPluginJson.
                if (!loaded)
                {
                    json result = m_handler.JCall(StringDecoder.rvipBkvhAT(21778));
                    if (result.Count() > 0)
                        m_existPluginJson = false;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the inner block, including from the fallback call, are logged
                // as warnings and do not escape the method.
                FWLogger.Logger.Warning(StringDecoder.rvipBkvhAT(21824) + ex.Message, "", StringDecoder.rvipBkvhAT(21858), StringDecoder.rvipBkvhAT(3224), 262);
            }

            // Marked done even after a failure, so m_FWDTD keeps its constructed empty object and
            // no further read is attempted.
            m_bFWDTD = true;
            return m_FWDTD;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task CheckCacheIntegrity()
        {
            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(21888), "", StringDecoder.rvipBkvhAT(21942), StringDecoder.rvipBkvhAT(3224), 271);

            // The id to compare against is fetched before the local state is loaded.
            string cacheId = (string)await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(21984));

            await LoadLocalState();

            // Up to date only when the stored 22028 value equals the fetched id and the state had
            // its 4048 key; a missing 22028 key counts as stale.
            bool upToDate = m_FWDTD.ContainsKey(StringDecoder.rvipBkvhAT(22028))
                && (string)m_FWDTD[StringDecoder.rvipBkvhAT(22028)] == cacheId
                && m_bHasType;

            if (!upToDate)
            {
                // The 3938 calls run only while m_existPluginJson is true; otherwise the new id is
                // still recorded below.
                if (m_existPluginJson)
                {
                    try
                    {
                        await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3938), StringDecoder.rvipBkvhAT(22046), "", StringDecoder.rvipBkvhAT(5990)).ConfigureAwait(false);

                        // Example: stored id a and fetched id b run both calls; a state with no
                        // 22028 key runs only the first; matching ids with m_bHasType false run
                        // only the first, because the ids are equal.
                        if (m_FWDTD.ContainsKey(StringDecoder.rvipBkvhAT(22028)) && (string)m_FWDTD[StringDecoder.rvipBkvhAT(22028)] != cacheId)
                        {
                            await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3938), StringDecoder.rvipBkvhAT(22080), "", StringDecoder.rvipBkvhAT(5990)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed call is logged and does not stop the id from being recorded.
                        FWLogger.Logger.Warning(StringDecoder.rvipBkvhAT(22152) + ex.Message, "", StringDecoder.rvipBkvhAT(21942), StringDecoder.rvipBkvhAT(3224), 287);
                    }
                }

                // Records the new id in memory only; it reaches disk only when savePluginsToDisk
                // writes m_FWDTD.
                m_FWDTD[StringDecoder.rvipBkvhAT(22028)] = (json)cacheId;
            }

            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(22240), "", StringDecoder.rvipBkvhAT(21942), StringDecoder.rvipBkvhAT(3224), 292);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string PluginDirPath()
        {
            // Cuts the app folder path at the last 1104 separator and appends 2988; the path must
            // contain that separator, otherwise LastIndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            string dir = m_appDir.Path.Substring(0, m_appDir.Path.LastIndexOf(StringDecoder.rvipBkvhAT(1104)));
            return dir + StringDecoder.rvipBkvhAT(2988);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string PluginDataDirPath()
        {
            // Fixed suffix under the app folder, built from the constructor's folder.
            string plugin_dir = m_appDir.Path + StringDecoder.rvipBkvhAT(3008);

            return plugin_dir;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string getGlobalPluginPath(string a_uri)
        {
            // The argument must be an absolute URI, otherwise the Uri constructor throws
            // UriFormatException; Substring(1) drops the leading slash of the path.
            Uri my_uri = new Uri(a_uri);
            string res = my_uri.AbsolutePath.Substring(1);

            // The first plugin in list order that lists the resource wins, so list order decides
            // between plugins sharing a resource name.
            foreach (var plugin in Plugins)
            {
                var global_resources = plugin.getGlobalResource();
                foreach (json rs in global_resources)
                {
                    if ((string)rs == res)
                    {
                        // UriBuilder keeps the original scheme, port, query and fragment; only
                        // host and path change. Example: path /img/a.png matched in plugin P
                        // becomes P, the 1110 separator and img/a.png under the 2034-free host
                        // 3034.
                        UriBuilder builder = new UriBuilder(a_uri);
                        builder.Host = StringDecoder.rvipBkvhAT(3034);
                        builder.Path = plugin.Id + StringDecoder.rvipBkvhAT(1110) + res;

                        return builder.Uri.AbsoluteUri;
                    }
                }
            }

            // Raised when no plugin lists the resource; callers must expect FileNotFoundException
            // rather than an empty result.
            throw new System.IO.FileNotFoundException(string.Format(StringDecoder.rvipBkvhAT(3050), my_uri.AbsolutePath));
        }

        private bool m_initialized;
        /// <summary>
        /// Setting true releases the gate permit; when the permit is already available Release
        /// throws SemaphoreFullException, which the empty catch absorbs, so repeated true is
        /// harmless. Setting false leaves the permit in place, so waitForLoad does not block again
        /// after reload.
        /// </summary>
        public bool Initialized
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_initialized; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                m_initialized = value;
                try
                {
                    if (value)
                    {
                        m_fw5_Initialized.Release();
                    }
                }
                catch
                {

                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task InitializePlugins()
        {
            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(22290), "", StringDecoder.rvipBkvhAT(22324), StringDecoder.rvipBkvhAT(3224), 358);
            // Set before anything is awaited, which opens the gate for waitForLoad and makes
            // LoadCache skip later calls while this one is still running.
            Initialized = true;
            // The queried string 5826 is also the config that WriteRepositoryConfig reads and
            // rewrites.
            m_hasLicense = (bool)await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3486), StringDecoder.rvipBkvhAT(5826)).ConfigureAwait(false);

            if (m_hasLicense)
            {
                // PrepareCache must finish before the stored manifest is read.
                await PrepareCache().ConfigureAwait(false);

                Plugins = LoadPluginsFromManifest();
                // An empty list, whether the manifest is missing or unreadable, clears the local
                // cache folder and falls back to Plugin.Load from 3988.
                if (Plugins.Count == 0)
                {
                    resetLocalCache();
                    Plugins = Plugin.Load(StringDecoder.rvipBkvhAT(3988), m_target_pkg_type, this.m_handler.SessionId);
                    // The package map is derived from the loaded plugins only when it is still
                    // empty, so entries given through addPluginPkg are not overwritten.
                    if (Plugins.Count > 0 && m_pluginPkgs.Count() == 0)
                    {
                        foreach (var plugin in Plugins)
                        {
                            m_pluginPkgs[plugin.Id] = (json)(plugin.Location + StringDecoder.rvipBkvhAT(1110) + plugin.Archive);
                        }
                    }
                }

                var jsonBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));
                // getMemCacheFilePath fixes the cache id as a side effect, and the boolean result
                // decides whether plugins need installing.
                bool cacheFileExists = (bool)jsonBridge.JCall(StringDecoder.rvipBkvhAT(6006), new List<JBusType.JSON> { new JBusType.JSON(getMemCacheFilePath()) });

                // Plugins are installed one at a time in list order; m_fw4_mustUpdate then makes
                // savePluginsToDisk write the new state.
                if (!cacheFileExists)
                {
                    foreach (var plugin in Plugins)
                    {
                        await plugin.Install(StringDecoder.rvipBkvhAT(3988), false, false).ConfigureAwait(false);
                    }

                    m_fw4_mustUpdate = true;
                }
            }
            else
            {
                // The unflagged branch clears the local cache, issues the 3938 call on the folder
                // built from 3892 and config key 3922, and then pulls plugins from the fixed
                // server 20080.
                resetLocalCache();
                string existing_dir = StringDecoder.rvipBkvhAT(3892) + (string)AppConfig.get(StringDecoder.rvipBkvhAT(3922));
                await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3938), existing_dir, StringDecoder.rvipBkvhAT(22346), StringDecoder.rvipBkvhAT(4034)).ConfigureAwait(false);

                try
                {
                    // Runs with running false, so every changed plugin takes the full install path
                    // in ApplyPlugins; any failure is swallowed so that initialisation still
                    // completes.
                    await AddServerPlugins(StringDecoder.rvipBkvhAT(20080), false, false);
                }
                catch
                {
                }
            }

            // Reached after both branches, which is the point where the list and the file cache
            // are in place.
            FileCacheReady = true;
            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(22372), "", StringDecoder.rvipBkvhAT(22324), StringDecoder.rvipBkvhAT(3224), 405);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task PrepareCache()
        {
            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(22402), "", StringDecoder.rvipBkvhAT(22432), StringDecoder.rvipBkvhAT(3224), 410);

            // The queried 22450 is the same marker file ApplyPlugins creates when it is missing.
            bool hasCache = (bool)await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3486), StringDecoder.rvipBkvhAT(22450)).ConfigureAwait(false);
            if (hasCache)
            {
                // Both 3938 calls run only when the marker exists, and in this order.
                await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3938), StringDecoder.rvipBkvhAT(22530), "", StringDecoder.rvipBkvhAT(5990)).ConfigureAwait(false);
                await m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3938), StringDecoder.rvipBkvhAT(22610), StringDecoder.rvipBkvhAT(22676), StringDecoder.rvipBkvhAT(7214)).ConfigureAwait(false);
            }
            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(22722), "", StringDecoder.rvipBkvhAT(22432), StringDecoder.rvipBkvhAT(3224), 417);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<Plugin> LoadPluginsFromManifest()
        {
            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(3108), "", StringDecoder.rvipBkvhAT(3172), StringDecoder.rvipBkvhAT(3224), 422);
            var plugins = new List<Plugin>();

            // Called for its side effect: it fixes the cache id before the manifest is read.
            getTipsCacheId();
            var user_dtd = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(3364));

            // Same path that savePluginsToDisk writes, so this reads back the 3590 plugin states
            // and the 3604 package map stored there.
            var fnApp_manifest_1 = StringDecoder.rvipBkvhAT(3404) + user_dtd + StringDecoder.rvipBkvhAT(3464) + m_target_pkg_type + StringDecoder.rvipBkvhAT(3470);
            var is_existed = (bool)m_handler.JCall(StringDecoder.rvipBkvhAT(3486), fnApp_manifest_1);

            if (is_existed)
            {
                try
                {
                    var item = m_handler.JCall(StringDecoder.rvipBkvhAT(3520), fnApp_manifest_1, StringDecoder.rvipBkvhAT(3564));

                    var filecaches = item[StringDecoder.rvipBkvhAT(3590)];

                    // The package map is replaced before the plugins are built, so a failure later
                    // in the loop leaves the new map in place.
                    m_pluginPkgs = item[StringDecoder.rvipBkvhAT(3604)];

                    // If building an entry throws, the catch keeps the plugins added so far, and
                    // that partial list is returned.
                    foreach (json cache in filecaches)
                    {
                        Plugin plg = new Plugin(cache, m_handler.SessionId);
                        plugins.Add(plg);
                    }

                    // Set only after every entry was built without an exception.
                    m_fw5_pkgServer = fnApp_manifest_1;
                }
                catch (Exception)
                {
                }
            }

            FWLogger.Logger.Performance(StringDecoder.rvipBkvhAT(3622), "", StringDecoder.rvipBkvhAT(3172), StringDecoder.rvipBkvhAT(3224), 448);
            return plugins;
        }

        /// <summary>
        /// This event and OnBeginPluginInstall fire only through handlers that ApplyPlugins
        /// attaches while running, and only for plugins of the target type.
        /// </summary>
        public event InstalledDelegate OnPluginInstalled;
        public event InstalledDelegate OnBeginPluginInstall;
        /// <summary>
        /// Raised once per ApplyPlugins call with the array of installed plugin locations.
        /// </summary>
        public event InstallAllDone DownloadFinished;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public JBusType.json getPluginsState()
        {
            var jsonInfo = new JBusType.json(JBusType.json_t.Array);
            // Walks Plugins without taking the list lock; the result is what savePluginsToDisk
            // stores under 3590.
            foreach (var plugin in Plugins)
            {
                json jsp = (json)plugin;
                jsonInfo.push_back(jsp);
            }

            return jsonInfo;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getMemCacheFilePath()
        {
            // Built once from the handler value 3682, the cache id and the 3740 suffix; a later
            // change of cache id does not change it until reload clears it.
            if (m_fw4_memCacheFilePath == "")
            {
                m_fw4_memCacheFilePath = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(3682), StringDecoder.rvipBkvhAT(3724));
                m_fw4_memCacheFilePath = m_fw4_memCacheFilePath + getTipsCacheId() + StringDecoder.rvipBkvhAT(3740);
            }

            return m_fw4_memCacheFilePath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool savePluginsToDisk()
        {
            // Runs the 3762 bridge call when the flag is false or an update is pending; a failure
            // is logged and rethrown, so the steps below do not run.
            if (m_hasLicense == false || m_fw4_mustUpdate == true)
            {
                var jsonBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));

                try
                {
                    var is_save_cache = (bool)jsonBridge.JCall(StringDecoder.rvipBkvhAT(3762), new List<JBusType.JSON> { new JBusType.JSON(getMemCacheFilePath()) });
                }
                catch (Exception ex)
                {
                    FWLogger.Logger.Error(StringDecoder.rvipBkvhAT(3800) + ex.Message, "", StringDecoder.rvipBkvhAT(3854), StringDecoder.rvipBkvhAT(3224), 503);
                    throw;
                }
            }

            // Unflagged case: issues the 3938 call, rewrites the repository config, marks the
            // state with 4048, and stores the cache id under 1376 in 4202; any failure in this
            // block returns false.
            if (m_hasLicense == false)
            {
                string existing_dir = StringDecoder.rvipBkvhAT(3892) + (string)AppConfig.get(StringDecoder.rvipBkvhAT(3922));
                m_handler.JCall(StringDecoder.rvipBkvhAT(3938), existing_dir, StringDecoder.rvipBkvhAT(3988), StringDecoder.rvipBkvhAT(4034));

                try
                {
                    WriteRepositoryConfig();
                    // The 4048 key written here is what LoadLocalState checks to set m_bExisted on
                    // a later start.
                    m_FWDTD[StringDecoder.rvipBkvhAT(4048)] = (json)StringDecoder.rvipBkvhAT(4072);
                    m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4130), m_FWDTD.stringify(false), StringDecoder.rvipBkvhAT(4190));

                    json dtd = new json(json_t.Object);
                    dtd.Add(StringDecoder.rvipBkvhAT(1376), (json)m_fw5_tipsCacheId);
                    // 4202 is the file from which getTipsCacheId reads the stored id on a later
                    // start.
                    m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4202), dtd.stringify(false), StringDecoder.rvipBkvhAT(4190));
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Ensures a cache id exists before the manifest path is built; the path matches the
            // one LoadPluginsFromManifest reads.
            getTipsCacheId();
            var user_dtd = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(3364));
            string tipsjsonpath = StringDecoder.rvipBkvhAT(3404) + user_dtd + StringDecoder.rvipBkvhAT(3464) + m_target_pkg_type + StringDecoder.rvipBkvhAT(3470);
            // Example: flag true, no pending update and an existing manifest write nothing here; a
            // missing manifest is rewritten even when nothing changed.
            if (m_hasLicense == false || m_fw4_mustUpdate || (bool)m_handler.JCall(StringDecoder.rvipBkvhAT(3486), tipsjsonpath) == false)
            {
                var data = new json(json_t.Object);
                data[StringDecoder.rvipBkvhAT(3590)] = getPluginsState();
                data[StringDecoder.rvipBkvhAT(3604)] = m_pluginPkgs;
                m_handler.JCall(StringDecoder.rvipBkvhAT(4086), tipsjsonpath, data.stringify(false), StringDecoder.rvipBkvhAT(4190));
            }

            // After installs, the state and id files are written only when absent, so existing
            // files keep their contents.
            if (m_fw4_mustUpdate)
            {
                if ((bool)m_handler.JCall(StringDecoder.rvipBkvhAT(3486), StringDecoder.rvipBkvhAT(4130)) == false)
                {
                    m_FWDTD[StringDecoder.rvipBkvhAT(4048)] = (json)StringDecoder.rvipBkvhAT(4072);
                    m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4130), m_FWDTD.stringify(false), StringDecoder.rvipBkvhAT(4190));
                }
                if ((bool)m_handler.JCall(StringDecoder.rvipBkvhAT(3486), StringDecoder.rvipBkvhAT(4202)) == false)
                {
                    json cacheidObj = new json(json_t.Object);
                    cacheidObj.Add(StringDecoder.rvipBkvhAT(1376), (json)m_fw5_tipsCacheId);
                    m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4202), cacheidObj.stringify(false), StringDecoder.rvipBkvhAT(4190));
                }
            }
            // Returns true whenever no step threw, including when no file needed writing.
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string getTipsCacheId()
        {
            // Checked once without the lock and again inside it, so concurrent callers agree on
            // one id.
            if (string.IsNullOrEmpty(m_fw5_tipsCacheId))
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(m_fw5_tipsCacheId))
                    { return m_fw5_tipsCacheId; }

                    // Without a stored state, a fresh Guid is used and m_fw5_mustUpdate marks it
                    // as not yet saved; LoadLocalState must have run first, or this branch is
                    // taken even if an id is stored.
                    if (m_bExisted == false)
                    {
                        m_fw5_tipsCacheId = Guid.NewGuid().ToString();
                        m_fw5_mustUpdate = true;
                    }
                    else
                    {
                        // Reads the id stored under 1376 in 4202; a missing file or key falls back
                        // to a new Guid and also marks it unsaved.
                        try
                        {
                            var dtd = m_handler.JCall(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(4202), StringDecoder.rvipBkvhAT(3564));
                            m_fw5_tipsCacheId = (string)dtd[StringDecoder.rvipBkvhAT(1376)];
                        }
                        catch
                        {
                            m_fw5_tipsCacheId = Guid.NewGuid().ToString();
                            m_fw5_mustUpdate = true;
                        }
                    }
                }
            }

            return m_fw5_tipsCacheId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public JBusType.json getPluginList()
        {
            JBusType.json loaded_list = new JBusType.json(JBusType.json_t.Object);
            try
            {
                // A failed read or a value that is not an object gives an empty selection, so the
                // defaults of each entry apply.
                loaded_list = m_handler.JCall(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(4258), StringDecoder.rvipBkvhAT(3564));
            }
            catch
            {
            }

            if (loaded_list.getType() != JBusType.json_t.Object)
                loaded_list = new JBusType.json(JBusType.json_t.Object);

            JBusType.json plugins = new JBusType.json(JBusType.json_t.Array);
            // A copy taken under the list's lock, which the background update takes to change it.
            List<Plugin> current;
            // Iterates a copy so ApplyPlugins can change the list while this runs.
            lock (Plugins) { current = new List<Plugin>(Plugins); }
            foreach (var plugin in current)
            {
                // Only target-type plugins are listed; plugins without 4344 metadata are always
                // included.
                if (plugin.Types == this.m_target_pkg_type)
                {
                    if (plugin.Metadata.ContainsKey(StringDecoder.rvipBkvhAT(4344)))
                    {
                        try
                        {
                            bool this_plugin = false;
                            var selectUis = plugin.Metadata[StringDecoder.rvipBkvhAT(4344)];
                            // A plugin is included when at least one of its 4344 entries
                            // qualifies; the first qualifying entry ends the search.
                            foreach (json selectUi in selectUis)
                            {
                                string appName = (string)selectUi[StringDecoder.rvipBkvhAT(4356)];
                                // Selection keys are compared with the lower-cased app name, so
                                // keys in the stored selection must be lower case to match.
                                appName = appName.ToLower();

                                // The default is true; a boolean value is used as given, a string
                                // counts as true unless it equals 4402, and other types keep the
                                // default.
                                bool selectedValue = true;
                                if (selectUi.ContainsKey(StringDecoder.rvipBkvhAT(4364)))
                                {
                                    var value = selectUi[StringDecoder.rvipBkvhAT(4364)];
                                    if (value.getType() == json_t.Boolean)
                                    {
                                        selectedValue = (bool)value;
                                    }
                                    else if (value.getType() == json_t.String)
                                    {
                                        selectedValue = (string)value != StringDecoder.rvipBkvhAT(4402);
                                    }
                                }

                                // A stored selection overrides the default: the entry qualifies
                                // only if the stored value equals 4416. Example: stored {app:
                                // 4416} includes even when 4364 is false; any other stored value
                                // excludes via this entry even when the default is true.
                                if (loaded_list.ContainsKey(appName))
                                {
                                    if ((string)loaded_list[appName] == StringDecoder.rvipBkvhAT(4416))
                                    {
                                        this_plugin = true;
                                        break;
                                    }
                                }
                                else if (selectedValue)
                                {
                                    this_plugin = true;
                                    break;
                                }
                            }

                            if (!this_plugin)
                                continue;
                        }
                        catch
                        {
                            // Any exception while reading the entries, such as a missing 4356 key,
                            // drops that plugin from the list.
                            continue;
                        }
                    }

                    // The localized manifest, not the raw state, is what callers receive.
                    plugins.push_back(plugin.getLocalizedManifest());
                }
            }
            return plugins;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public JBusType.json getPluginNameInfo()
        {
            JBusType.json info = new JBusType.json(JBusType.json_t.Array);
            List<Plugin> current;
            lock (Plugins) { current = new List<Plugin>(Plugins); }
            // Each target plugin's name info is an array whose items are appended, so the result
            // is one flat array across plugins.
            foreach (var plugin in current)
            {
                if (plugin.Types == this.m_target_pkg_type)
                {
                    var plugin_info = plugin.getPluginNameInfo();
                    IList<JBusType.JSON> array = plugin_info.asJSON().asArray();
                    foreach (var item in array)
                        info.push_back((JBusType.json)item);
                }
            }

            return info;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public JBusType.json listAllPlugins()
        {
            JBusType.json plugins = new JBusType.json(JBusType.json_t.Array);
            List<Plugin> current;
            lock (Plugins) { current = new List<Plugin>(Plugins); }
            // Lists plugins of every type, from a copy of the list.
            foreach (var plugin in current)
            {
                plugins.push_back((JBusType.json)plugin);
            }

            return plugins;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public JBusType.json getUserdataSettings()
        {
            // Null until ApplyPlugins sets it; callers must handle a Null value.
            return m_widgetList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StartUpdate(string server, bool running = true, bool addNewPlugins = false)
        {
            FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(4428), "", StringDecoder.rvipBkvhAT(4466), StringDecoder.rvipBkvhAT(3224), 735);
            var opts = new JBusType.json(JBusType.json_t.Object);
            // The same two-field options object goes with each 2060 notification in this class.
            opts[StringDecoder.rvipBkvhAT(4492)] = (json)0;
            opts[StringDecoder.rvipBkvhAT(2036)] = (json)false;
            // Holding m_executeInstall makes the status check and the status write one step, so
            // two callers cannot both start an update.
            lock (m_executeInstall)
            {
                try
                {
                    // An update already marked 4502 makes this return false without starting
                    // another.
                    if (checkUpdateStatus() == StringDecoder.rvipBkvhAT(4502))
                        return false;

                    m_currentPackage = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(4508), StringDecoder.rvipBkvhAT(4536), StringDecoder.rvipBkvhAT(4566), StringDecoder.rvipBkvhAT(4624));
                    m_TargetServer = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(4508), StringDecoder.rvipBkvhAT(4630), StringDecoder.rvipBkvhAT(4566), StringDecoder.rvipBkvhAT(4624));
                    // The 4502 status stays in 4668 until setUpdateStatus overwrites it, which
                    // blocks further starts until then.
                    m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4668), StringDecoder.rvipBkvhAT(4502), StringDecoder.rvipBkvhAT(4190));
                    // Not awaited: this method returns once the work is queued, and errors from
                    // AddServerPlugins are logged there and do not reach this caller.
                    Task.Run(async () => await AddServerPlugins(server, running, addNewPlugins));
                }
                catch (Exception ex)
                {
                    // On failure the status is set to 4784 and a 4790 notification is sent; the
                    // method still returns true.
                    FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(4742) + ex.Message, "", StringDecoder.rvipBkvhAT(4466), StringDecoder.rvipBkvhAT(3224), 771);
                    setUpdateStatus(StringDecoder.rvipBkvhAT(4784), default(json));
                    m_handler.JCall(StringDecoder.rvipBkvhAT(2060), StringDecoder.rvipBkvhAT(4790), opts);
                }

                FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(4840), "", StringDecoder.rvipBkvhAT(4466), StringDecoder.rvipBkvhAT(3224), 776);
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string checkUpdateStatus()
        {
            JBusType.json opts = new JBusType.json(JBusType.json_t.Object);
            opts[StringDecoder.rvipBkvhAT(4492)] = (json)0;
            opts[StringDecoder.rvipBkvhAT(2036)] = (json)false;

            // Without the 4668 file the status is reported as 4918 and no notification is sent.
            var exists = m_handler.JCall(StringDecoder.rvipBkvhAT(4874), StringDecoder.rvipBkvhAT(4668))[StringDecoder.rvipBkvhAT(4904)];
            if ((bool)exists == false)
            {
                return StringDecoder.rvipBkvhAT(4918);
            }

            string status = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(4668), StringDecoder.rvipBkvhAT(3724));
            // Returns one of four values: 4502 and 4784 are returned after sending their
            // notifications, 4624 is returned unchanged, and any other stored value becomes 4918.
            if (status == StringDecoder.rvipBkvhAT(4502))
            {
                m_handler.JCall(StringDecoder.rvipBkvhAT(2060), StringDecoder.rvipBkvhAT(4924), opts);
            }
            else if (status == StringDecoder.rvipBkvhAT(4784))
            {
                m_handler.JCall(StringDecoder.rvipBkvhAT(2060), StringDecoder.rvipBkvhAT(4988), opts);
            }
            else if (status != StringDecoder.rvipBkvhAT(4624))
            {
                status = StringDecoder.rvipBkvhAT(4918);
            }

            FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(5054) + status, "", StringDecoder.rvipBkvhAT(5110), StringDecoder.rvipBkvhAT(3224), 808);

            return status;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool setUpdateStatus(string status = "0", json dummy = default(json))
        {
            // Overwrites the status file, then passes each saved non-empty package and server
            // value to the 5148 call and clears both, so a second call skips those calls.
            m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4668), status, StringDecoder.rvipBkvhAT(4190));
            if (!string.IsNullOrEmpty(m_currentPackage))
            {
                m_handler.JCall(StringDecoder.rvipBkvhAT(5148), m_currentPackage);
            }

            if (!string.IsNullOrEmpty(m_TargetServer))
            {
                m_handler.JCall(StringDecoder.rvipBkvhAT(5148), m_TargetServer);
            }

            m_currentPackage = null;
            m_TargetServer = null;
            FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(5184) + status, "", StringDecoder.rvipBkvhAT(5236), StringDecoder.rvipBkvhAT(3224), 822);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool CheckUpdate()
        {
            JBusType.json opts = new JBusType.json(JBusType.json_t.Object);
            opts[StringDecoder.rvipBkvhAT(4492)] = (json)0;
            opts[StringDecoder.rvipBkvhAT(2036)] = (json)false;
            try
            {
                // A blank or whitespace server sends the 4790 notification and returns true
                // without starting an update.
                string server = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(5270), StringDecoder.rvipBkvhAT(3724));
                FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(5366) + server, "", StringDecoder.rvipBkvhAT(5426), StringDecoder.rvipBkvhAT(3224), 836);
                if (String.IsNullOrWhiteSpace(server))
                {
                    m_handler.JCall(StringDecoder.rvipBkvhAT(2060), StringDecoder.rvipBkvhAT(4790), opts);
                    return true;
                }

                // Returns false only when StartUpdate finds an update already in progress; every
                // other path returns true.
                return StartUpdate(server, true, false);
            }
            catch (Exception ex)
            {
                // Failures, including a missing 5270 file, are logged, notified with 4790 and
                // reported as true.
                FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(5452) + ex.Message, "", StringDecoder.rvipBkvhAT(5426), StringDecoder.rvipBkvhAT(3224), 849);
                m_handler.JCall(StringDecoder.rvipBkvhAT(2060), StringDecoder.rvipBkvhAT(4790), opts);
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool AddPlugins(string server)
        {
            // Same path as CheckUpdate, but for a given server and with new plugins installed and
            // announced.
            return StartUpdate(server, true, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<bool> AddServerPlugins(string a_server, bool a_isRunning, bool displayNewPlugins)
        {
            try
            {
                // getManifest returns an empty array on any failure, so an unreachable server ends
                // here with false and no changes.
                JBusType.json manifest = PluginCache.getManifest(a_server, this.m_target_pkg_type);
                if (manifest.Count() == 0)
                {
                    return false;
                }
                // The optional-entry pass runs only when plugins are already loaded.
                if (this.Plugins.Count > 0)
                {
                    bool hasOptional = false;
                    // An entry counts as optional when 22886 is false and its 22900 string starts
                    // with 22918; one such entry is enough to run the pass.
                    for (int i = 0; i < manifest.Count(); i++)
                    {
                        JBusType.json entry = manifest[i];
                        if (entry.ContainsKey(StringDecoder.rvipBkvhAT(22886)))
                        {
                            bool enabled = (bool)entry[StringDecoder.rvipBkvhAT(22886)];
                            if (!enabled && entry.ContainsKey(StringDecoder.rvipBkvhAT(22900)))
                            {
                                string str = (string)entry[StringDecoder.rvipBkvhAT(22900)];
                                if (str.IndexOf(StringDecoder.rvipBkvhAT(22918)) == 0)
                                {
                                    hasOptional = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (hasOptional)
                    {
                        // The request holds every manifest entry plus each current plugin absent
                        // from the manifest.
                        json request = new JBusType.json(JBusType.json_t.Array);
                        for (int j = 0; j < manifest.Count(); j++)
                        {
                            request.push_back(manifest[j]);
                        }
                        foreach (Plugin plugin in this.Plugins)
                        {
                            bool found = false;
                            for (int k = 0; k < manifest.Count(); k++)
                            {
                                json entry = manifest[k];
                                string name = (string)entry[StringDecoder.rvipBkvhAT(6580)];
                                string type = (string)entry[StringDecoder.rvipBkvhAT(5662)];
                                // Example: a plugin with Types t matches an entry whose 5662 type
                                // is t followed by the 5578 suffix, provided the names match too.
                                if (name == plugin.Name && plugin.Types + StringDecoder.rvipBkvhAT(5578) == type)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // Unmatched local plugins are sent in their JSON form with the
                                // name added under 6580.
                                JBusType.json state = (json)plugin;
                                state[StringDecoder.rvipBkvhAT(6580)] = (json)plugin.Name;
                                request.push_back(state);
                            }
                        }
                        JBusCore.JBusBridge jBusBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));
                        // The bridge answers with install states that are matched back to optional
                        // candidates by name and type.
                        json installStates = (json)jBusBridge.JCall(StringDecoder.rvipBkvhAT(22958), new List<JSON>()
                        {
                            request.asJSON()
                        });
                        // The loop walks this separate array, so removing and appending manifest
                        // entries below does not change which candidates are visited.
                        json candidates = new json(json_t.Array);
                        for (int l = 0; l < manifest.Count(); l++)
                        {
                            candidates.push_back(manifest[l]);
                        }
                        for (int m = 0; m < candidates.Count(); m++)
                        {
                            JBusType.json candidate = candidates[m];
                            bool enabled = (bool)candidate[StringDecoder.rvipBkvhAT(22886)];
                            if (!enabled && candidate.ContainsKey(StringDecoder.rvipBkvhAT(22900)))
                            {
                                string str = (string)candidate[StringDecoder.rvipBkvhAT(22900)];
                                if (str.IndexOf(StringDecoder.rvipBkvhAT(22918)) == 0)
                                {
                                    string candidateName = (string)candidate[StringDecoder.rvipBkvhAT(6580)];
                                    string candidateType = (string)candidate[StringDecoder.rvipBkvhAT(5662)];
                                    for (int n = 0; n < installStates.Count(); n++)
                                    {
                                        JBusType.json state = installStates[n];
                                        string stateName = "";
                                        string stateType = (string)state[StringDecoder.rvipBkvhAT(5662)];
                                        if (state.ContainsKey(StringDecoder.rvipBkvhAT(6580)))
                                        {
                                            stateName = (string)state[StringDecoder.rvipBkvhAT(6580)];
                                        }
                                        if (state.ContainsKey(StringDecoder.rvipBkvhAT(5662)))
                                        {
                                            stateType = (string)state[StringDecoder.rvipBkvhAT(5662)];
                                        }
                                        if (candidateName == stateName && candidateType == stateType)
                                        {
                                            // The first matching state decides: when it reports
                                            // 22886 true, the candidate is marked enabled and its
                                            // manifest entry is moved to the end in that form; a
                                            // false state keeps the search going.
                                            bool installed = (bool)state[StringDecoder.rvipBkvhAT(22886)];
                                            if (installed)
                                            {
                                                for (int o = 0; o < manifest.Count(); o++)
                                                {
                                                    JBusType.json entry = manifest[o];
                                                    string entryType = (string)entry[StringDecoder.rvipBkvhAT(5662)];
                                                    string entryName = (string)entry[StringDecoder.rvipBkvhAT(6580)];
                                                    if (entryName == stateName && entryType == stateType)
                                                    {
                                                        candidate[StringDecoder.rvipBkvhAT(22886)] = (json)installed;
                                                        manifest.Remove(o);
                                                        manifest.push_back(candidate);
                                                        break;
                                                    }
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Server plugins get their statuses by comparison with the current list.
                List<Plugin> serverPlugins = BuildServerPlugins(a_server, manifest);
                // A change is any server plugin whose status is not 6334, the status ApplyPlugins
                // skips.
                bool changed = serverPlugins.Any(HasStatusChange);
                // Local plugins whose name is not on the server list are kept; matching is by name
                // only, and ApplyPlugins sets these same objects to 6334 before it skips them.
                serverPlugins.AddRange(
                    from p in Plugins
                    where serverPlugins.FindIndex((Plugin a) => a.Name == p.Name) == -1
                    select p);
                // Sorted by name with string.CompareTo, which compares by culture.
                serverPlugins.Sort(CompareByName);
                if (changed)
                {
                    // Nothing is installed and the cache id is not rotated unless a status
                    // changed.
                    await ApplyPlugins(serverPlugins, a_isRunning, displayNewPlugins).ConfigureAwait(false);
                }
                return changed;
            }
            catch (Exception ex)
            {
                FWLogger.Logger.Error(StringDecoder.rvipBkvhAT(22998) + ex.Message, "", StringDecoder.rvipBkvhAT(23046), StringDecoder.rvipBkvhAT(3224), 1022);
                // Logged and rethrown, so the caller or the task running this sees the exception.
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public JBusType.json listValidPackages(string a_server, JBusType.json a_packageType = default(JBusType.json))
        {
            // A Null type list becomes an empty array before it is sent.
            if (a_packageType.getType() == JBusType.json_t.Null)
            {
                a_packageType = new JBusType.json(JBusType.json_t.Array);
            }
            try
            {
                JBusCore.JBusBridge jBusBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));
                return (json)jBusBridge.JCall(StringDecoder.rvipBkvhAT(5494), new List<JBusType.JSON>()
            {
                new JBusType.JSON(a_server),
                a_packageType.asJSON()
            });
            }
            catch (Exception exception)
            {
                // Failures are logged, and an empty array is returned as for a server with no
                // packages.
                FWLogger.Logger.Warning(exception.Message, "", StringDecoder.rvipBkvhAT(5540), StringDecoder.rvipBkvhAT(3224), 1040);
            }
            return new JBusType.json(JBusType.json_t.Array);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JBusType.json getManifest(string a_server, string m_packageType)
        {
            try
            {
                JBusType.json json = new JBusType.json(JBusType.json_t.Array);
                // The request always asks for the given type and then each type listed as a JSON
                // array in config key 5598, each with the 5578 suffix.
                json.push_back(string.Concat(m_packageType, StringDecoder.rvipBkvhAT(5578)));
                if (AppConfig.exists(StringDecoder.rvipBkvhAT(5598)))
                {
                    JBusType.json json1 = JBusType.json.parse((string)AppConfig.get(StringDecoder.rvipBkvhAT(5598)));
                    foreach (JBusType.json item in json1)
                    {
                        json.push_back(string.Concat((string)item, StringDecoder.rvipBkvhAT(5578)));
                    }
                }
                UriBuilder uriBuilder = new UriBuilder(a_server);
                // 5632 is appended to the server's existing path, keeping any path the server URL
                // already has.
                uriBuilder.Path = string.Concat(uriBuilder.Path, StringDecoder.rvipBkvhAT(5632));
                JBusCore.JBusBridge jBusBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));
                JBusType.json item1 =
                    (JBusType.json)jBusBridge.JCall(StringDecoder.rvipBkvhAT(5494),
                                           uriBuilder.Uri.ToString(), json.asJSON());
                for (int i = 0; i < item1.Count(); i++)
                {
                    JBusType.json item2 = item1[i];
                    string str = (string)item2[StringDecoder.rvipBkvhAT(5662)];
                    // Example: an entry of type t followed by the 5578 suffix gets 5678 set to t;
                    // Replace removes every occurrence of the suffix, not only a trailing one.
                    item2[StringDecoder.rvipBkvhAT(5678)] = str.Replace(StringDecoder.rvipBkvhAT(5578), "");
                }
                return item1;
            }
            catch (Exception ex)
            {
                FWLogger.Logger.Warning(ex.Message, "", StringDecoder.rvipBkvhAT(5692), StringDecoder.rvipBkvhAT(3224), 1077);
            }
            // Any failure, including an invalid server URL or a type list that is not valid JSON,
            // gives an empty array.
            return new JBusType.json(JBusType.json_t.Array);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<Plugin> BuildServerPlugins(string a_server, json a_manifest)
        {
            List<Plugin> result = new List<Plugin>();
            for (int index = 0; index < a_manifest.Count(); ++index)
            {
                try
                {
                    json cache = a_manifest[index];
                    Plugin plugin1 = new Plugin(cache, this.m_handler.SessionId);
                    Plugin plugin2 = (Plugin)null;
                    // The current plugin with the same name and type is the baseline for the
                    // status.
                    foreach (Plugin plugin3 in this.Plugins)
                    {
                        if (plugin3.Name == plugin1.Name && plugin3.Types == plugin1.Types)
                        {
                            plugin2 = plugin3;
                            break;
                        }
                    }
                    // Rules in order: 5718 false gives 5734; no baseline gives 5750; a higher
                    // Version gives 5760; the same Version with a different MD5 also gives 5760;
                    // otherwise the constructed status stays. Example: installed 1.2 with MD5 A
                    // and server 1.2 with MD5 B gives 5760, while server 1.1 keeps its status.
                    if (!(bool)cache[StringDecoder.rvipBkvhAT(5718)])
                        plugin1.Status = StringDecoder.rvipBkvhAT(5734);
                    else if (plugin2 == null)
                        plugin1.Status = StringDecoder.rvipBkvhAT(5750);
                    else if (plugin1.Version > plugin2.Version)
                        plugin1.Status = StringDecoder.rvipBkvhAT(5760);
                    else if (plugin1.Version.Equals(plugin2.Version) && !plugin1.MD5.Equals(plugin2.MD5))
                        plugin1.Status = StringDecoder.rvipBkvhAT(5760);
                    result.Add(plugin1);
                }
                catch (ArgumentException ex)
                {
                    // Only ArgumentException skips an entry; other exceptions end the whole build
                    // and reach AddServerPlugins.
                    FWLogger.Logger.Warning(ex.Message, "", StringDecoder.rvipBkvhAT(5778), StringDecoder.rvipBkvhAT(3224), 1114);
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteRepositoryConfig()
        {
            lock (m_executeInstall)
            {
                json config = new json(json_t.Object);
                try
                {
                    // An unreadable config starts from an empty object, which drops whatever the
                    // file held.
                    config = m_handler.JCall(StringDecoder.rvipBkvhAT(3520), StringDecoder.rvipBkvhAT(5826), StringDecoder.rvipBkvhAT(3564));
                }
                catch (Exception)
                {
                }

                // Every key for a type present in Plugins is removed first, so a type whose
                // plugins all have status 5734 ends with no key, while keys for other types are
                // kept.
                foreach (var plugin in Plugins)
                {
                    config.Remove(plugin.Types + StringDecoder.rvipBkvhAT(5578));
                }
                // Example: A of type t with RelPath a and B of type t with status 5734 give key t
                // plus the 5578 suffix holding only a followed by 5898.
                foreach (var plugin in Plugins)
                {
                    if (plugin.Status == StringDecoder.rvipBkvhAT(5734))
                        continue;

                    var repository_key = plugin.Types + StringDecoder.rvipBkvhAT(5578);
                    if (!config.ContainsKey(repository_key))
                        config[repository_key] = new json(json_t.Array);
                    var repository = config[plugin.Types + StringDecoder.rvipBkvhAT(5578)];
                    repository.push_back((json)(plugin.RelPath + StringDecoder.rvipBkvhAT(5898)));
                }

                m_handler.JCall(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(5826), config, StringDecoder.rvipBkvhAT(4190));
                var user_dtd = (string)m_handler.JCall(StringDecoder.rvipBkvhAT(3364));

                // After the config is written, the 3938 call runs on the path built like the
                // manifest path but with the 5930 prefix.
                m_handler.JCall(StringDecoder.rvipBkvhAT(3938), StringDecoder.rvipBkvhAT(5930) + user_dtd + StringDecoder.rvipBkvhAT(3464) + m_target_pkg_type + StringDecoder.rvipBkvhAT(3470), "", StringDecoder.rvipBkvhAT(5990));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task ApplyPlugins(List<Plugin> a_serverPlugins, bool a_isRunning, bool displayNewPlugins)
        {
            string oldCacheId = "";
            // When running, or when the current id is already stored, the old id is kept and a new
            // Guid replaces it; a startup run with an unsaved id keeps that id.
            if (a_isRunning || !this.m_fw5_mustUpdate)
            {
                oldCacheId = this.getTipsCacheId();
                this.m_fw5_tipsCacheId = Guid.NewGuid().ToString();
            }
            // Cleared in every case, so a later getTipsCacheId result counts as stored.
            this.m_fw5_mustUpdate = false;

            // Current plugins are marked 6334 first, which makes the loop skip the local plugins
            // that AddServerPlugins appended.
            foreach (Plugin plugin in this.Plugins)
            {
                plugin.Status = StringDecoder.rvipBkvhAT(6334);
            }

            JBusType.json widgetList = new JBusType.json(JBusType.json_t.Array);
            foreach (Plugin serverPlugin in a_serverPlugins)
            {
                if (serverPlugin.Status == StringDecoder.rvipBkvhAT(6334))
                    continue;

                // A 5734 plugin is put into the list in place of its local version, or appended,
                // and then uninstalled, so it stays listed with status 5734; WriteRepositoryConfig
                // leaves it out.
                if (serverPlugin.Status == StringDecoder.rvipBkvhAT(5734))
                {
                    int index = this.Plugins.FindIndex((Plugin x) => x.Name == serverPlugin.Name && x.Types == serverPlugin.Types);
                    if (index > -1)
                    {
                        lock (this.Plugins) { this.Plugins[index] = serverPlugin; }
                    }
                    else
                    {
                        lock (this.Plugins) { this.Plugins.Add(serverPlugin); }
                    }
                    await serverPlugin.Uninstall(StringDecoder.rvipBkvhAT(22676));
                    if (serverPlugin.Id == StringDecoder.rvipBkvhAT(23088))
                    {
                        this.m_widgetList = (json)serverPlugin;
                    }
                    continue;
                }

                // Remembers the replaced plugin so that a failed install can put it back.
                Plugin replaced = null;
                if (serverPlugin.Status == StringDecoder.rvipBkvhAT(5750))
                {
                    lock (this.Plugins) { this.Plugins.Add(serverPlugin); }
                }
                else
                {
                    int index = this.Plugins.FindIndex((Plugin x) => x.Name == serverPlugin.Name && x.Types == serverPlugin.Types);
                    if (index > -1)
                    {
                        replaced = this.Plugins[index];
                        lock (this.Plugins) { this.Plugins[index] = serverPlugin; }
                    }
                    else
                    {
                        lock (this.Plugins) { this.Plugins.Add(serverPlugin); }
                    }
                }

                bool isTarget = serverPlugin.Types == this.m_target_pkg_type;
                // Full install path: a new plugin when new ones are announced, any plugin when not
                // running, or any plugin of another type. Example: running, not announcing, target
                // type with 5760 takes the other path.
                if ((serverPlugin.Status == StringDecoder.rvipBkvhAT(5750) && displayNewPlugins) || !a_isRunning || !isTarget)
                {
                    Plugin.InstalledDelegate installed = this.RaisePluginInstalled;
                    Plugin.InstalledDelegate beginInstall = this.RaiseBeginPluginInstall;
                    // Install events are forwarded only for running target-type installs, and the
                    // handlers are detached again after the install.
                    if (a_isRunning && isTarget)
                    {
                        serverPlugin.OnInstalled += installed;
                        serverPlugin.OnBeginInstall += beginInstall;
                    }
                    bool ok = await serverPlugin.Install(StringDecoder.rvipBkvhAT(3988), a_isRunning, true).ConfigureAwait(false);
                    if (!ok)
                    {
                        // A failed upgrade puts back the plugin it replaced.
                        lock (this.Plugins)
                        {
                            int at = this.Plugins.IndexOf(serverPlugin);
                            if (at > -1 && replaced != null)
                                this.Plugins[at] = replaced;
                            else
                                this.Plugins.Remove(serverPlugin);
                        }
                    }
                    // Set after the install whether or not it succeeded, so savePluginsToDisk
                    // rewrites the state.
                    this.m_fw4_mustUpdate = true;
                    if (a_isRunning && isTarget)
                    {
                        serverPlugin.OnInstalled -= installed;
                        serverPlugin.OnBeginInstall -= beginInstall;
                    }
                }
                else
                {
                    // Running target-type updates install from 23108 and create the 22450 marker
                    // with content 14 if it is missing, the same marker PrepareCache checks.
                    await serverPlugin.Install(StringDecoder.rvipBkvhAT(23108), true, false).ConfigureAwait(false);
                    bool exists = (bool)await this.m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3486), StringDecoder.rvipBkvhAT(22450)).ConfigureAwait(false);
                    if (!exists)
                    {
                        await this.m_handler.JCallAsync(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(22450), StringDecoder.rvipBkvhAT(14), StringDecoder.rvipBkvhAT(4190));
                    }
                }

                // Collects the location of each plugin handled here, not skipped or uninstalled,
                // for DownloadFinished.
                widgetList.push_back((json)serverPlugin.Location);
            }
            // The repository config and the 4202 id file are rewritten only when running; a
            // startup run leaves them to savePluginsToDisk.
            if (a_isRunning)
            {
                this.WriteRepositoryConfig();
            }
            json contentInfo = new json(json_t.Object);
            contentInfo.Add(StringDecoder.rvipBkvhAT(1376), (json)this.m_fw5_tipsCacheId);
            if (a_isRunning)
            {
                this.m_handler.JCallAsync(StringDecoder.rvipBkvhAT(4086), StringDecoder.rvipBkvhAT(4202), contentInfo.stringify(true), StringDecoder.rvipBkvhAT(4190));
            }
            if (this.DownloadFinished != null)
            {
                this.DownloadFinished(widgetList);
            }
            // The previous id's folder is removed only after a rotation; without one oldCacheId is
            // empty and nothing is removed.
            if (!string.IsNullOrEmpty(oldCacheId))
            {
                await this.m_handler.JCallAsync(StringDecoder.rvipBkvhAT(3938), string.Concat(StringDecoder.rvipBkvhAT(3682), oldCacheId, StringDecoder.rvipBkvhAT(1110)), "", StringDecoder.rvipBkvhAT(5990)).ConfigureAwait(false);
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool reload()
        {
            // Clearing the flag lets InitializePlugins run again, and clearing the path makes it
            // be rebuilt with the current cache id.
            FileCacheReady = false;
            Initialized = false;
            m_fw4_memCacheFilePath = "";
            // Task.Run starts the work on the thread pool and Wait blocks the caller until it
            // finishes; an exception surfaces as AggregateException from Wait.
            Task x = Task.Run(() => Reinitialize());
            x.Wait();
            return true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool reset()
        {
            // Clears the list in place; the cached lookups, flags and cache id are left as they
            // are.
            lock (Plugins) { Plugins.Clear(); }

            var jsonBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));
            // Same bridge method InitializePlugins uses with the memory cache path, here given an
            // empty string.
            jsonBridge.JCall(StringDecoder.rvipBkvhAT(6006), new List<JBusType.JSON> { new JBusType.JSON("") });

            // The package type is re-read only when configured, otherwise the current value stays.
            if (AppConfig.exists(StringDecoder.rvipBkvhAT(2720)))
            {
                this.m_target_pkg_type = (string)AppConfig.get(StringDecoder.rvipBkvhAT(2720));
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public string CopyTipsPackage(JBusType.json src, string dst)
        {
            var jsonBridge = new JBusCore.JBusBridge(StringDecoder.rvipBkvhAT(1676));

            if (src.getType() == JBusType.json_t.String)
            {
                // A string source is resolved through the bridge 5494 call, with the target type
                // plus the 5578 suffix, into a package list.
                src = (json)jsonBridge.JCall(StringDecoder.rvipBkvhAT(5494), src.asJSON(), m_target_pkg_type + StringDecoder.rvipBkvhAT(5578));
            }

            var cacheInfo = new JBusType.json(JBusType.json_t.Object);
            try
            {
                // Starts from the existing config at dst plus 5632 with the target-type key
                // removed; an unreadable file is logged and replaced by an empty object.
                cacheInfo = m_handler.JCall(StringDecoder.rvipBkvhAT(3520), dst + StringDecoder.rvipBkvhAT(5632), StringDecoder.rvipBkvhAT(3564));
                cacheInfo.Remove(m_target_pkg_type + StringDecoder.rvipBkvhAT(5578));
            }
            catch (Exception ex)
            {
                FWLogger.Logger.Warning(StringDecoder.rvipBkvhAT(6044) + ex.Message, "", StringDecoder.rvipBkvhAT(6100), StringDecoder.rvipBkvhAT(3224), 1297);
            }
            // The target-type key is always rebuilt from the checks below.
            cacheInfo[m_target_pkg_type + StringDecoder.rvipBkvhAT(5578)] = new json(json_t.Array);

            FWLogger.Logger.Info(StringDecoder.rvipBkvhAT(6134) + dst, "", StringDecoder.rvipBkvhAT(6100), StringDecoder.rvipBkvhAT(3224), 1302);

            // 가능한 경우만 인스톨
            var checks = (json)jsonBridge.JCall(StringDecoder.rvipBkvhAT(6216), new List<JBusType.JSON> { src.asJSON(), new JBusType.JSON(dst) });
            foreach (json check in checks)
            {
                // A check is skipped only when 5718 is true and 6244 equals 5734; a check with
                // 5718 false is kept even with status 5734.
                if ((bool)check[StringDecoder.rvipBkvhAT(5718)] != false && (string)check[StringDecoder.rvipBkvhAT(6244)] == StringDecoder.rvipBkvhAT(5734))
                    continue;

                // Only 6260 and, when present, 6272 are recorded for each kept check. Example:
                // checks a (5718 true, 6244 5734) and b (5718 true, other status) record just b.
                json tmp = new json(json_t.Object);
                tmp[StringDecoder.rvipBkvhAT(6260)] = check[StringDecoder.rvipBkvhAT(6260)];
                if (check.ContainsKey(StringDecoder.rvipBkvhAT(6272)))
                    tmp[StringDecoder.rvipBkvhAT(6272)] = check[StringDecoder.rvipBkvhAT(6272)];

                var cacheArr = cacheInfo[m_target_pkg_type + StringDecoder.rvipBkvhAT(5578)];
                cacheArr.push_back(tmp);

                if (check.ContainsKey(StringDecoder.rvipBkvhAT(6288)))
                {
                    json uiInfo = check[StringDecoder.rvipBkvhAT(6288)];

                    // When the check carries 6308 inside 6288, that value is added to the 6288
                    // object of the file at dst plus the 6260 path and the file is written back; a
                    // failure is logged and the copy goes on.
                    if (uiInfo.ContainsKey(StringDecoder.rvipBkvhAT(6308)))
                    {
                        string wgtFilepath = dst + (string)check[StringDecoder.rvipBkvhAT(6260)];
                        try
                        {
                            json settings = m_handler.JCall(StringDecoder.rvipBkvhAT(3520), wgtFilepath, StringDecoder.rvipBkvhAT(3564));
                            json settingsUiInfo = settings[StringDecoder.rvipBkvhAT(6288)];
                            settingsUiInfo.Add(StringDecoder.rvipBkvhAT(6308), uiInfo[StringDecoder.rvipBkvhAT(6308)]);

                            m_handler.JCall(StringDecoder.rvipBkvhAT(4086), wgtFilepath, settings, StringDecoder.rvipBkvhAT(3724));
                        }
                        catch (Exception ex)
                        {
                            FWLogger.Logger.Warning(StringDecoder.rvipBkvhAT(6044) + ex.Message, "", StringDecoder.rvipBkvhAT(6100), StringDecoder.rvipBkvhAT(3224), 1326);
                        }
                    }
                }
            }


            // Written once at the end, so a failure earlier in the method leaves the previous file
            // in place.
            m_handler.JCall(StringDecoder.rvipBkvhAT(4086), dst + StringDecoder.rvipBkvhAT(5632), cacheInfo, StringDecoder.rvipBkvhAT(3724));

            return dst;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod(JsonRpcMethod.ALLOW, JsonRpcMethod.ALLOW)]
        public bool resetLocalCache()
        {
            // Ensures an id exists; the call may generate one and set m_fw5_mustUpdate.
            var tipid = getTipsCacheId();

            // A freshly generated id skips the removal call; returns true either way.
            if (!m_fw5_mustUpdate)
            {
                m_handler.JCall(StringDecoder.rvipBkvhAT(3938), StringDecoder.rvipBkvhAT(3682) + tipid + StringDecoder.rvipBkvhAT(1110), "", StringDecoder.rvipBkvhAT(5990));
            }

            return true;
        }

        /// <summary>
        /// Used by AddServerPlugins to decide whether ApplyPlugins runs at all.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasStatusChange(Plugin a) { return a.Status != StringDecoder.rvipBkvhAT(6334); }
        /// <summary>
        /// Throws NullReferenceException when a plugin's Name is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CompareByName(Plugin a, Plugin b) { return a.Name.CompareTo(b.Name); }

        /// <summary>
        /// Attached to a plugin's OnInstalled by ApplyPlugins; does nothing when no handler is
        /// subscribed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaisePluginInstalled(Plugin a_plugin)
        {
            if (OnPluginInstalled != null)
            {
                OnPluginInstalled(a_plugin);
            }
        }

        /// <summary>
        /// Attached to a plugin's OnBeginInstall by ApplyPlugins, with the same null check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseBeginPluginInstall(Plugin a_plugin)
        {
            if (OnBeginPluginInstall != null)
            {
                OnBeginPluginInstall(a_plugin);
            }
        }


        /// <summary>
        /// Lets reload pass the initialisation to Task.Run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task Reinitialize()
        {
            await InitializePlugins();
        }


        /// <summary>
        /// Signature of the two install events raised by RaisePluginInstalled and
        /// RaiseBeginPluginInstall.
        /// </summary>
        public delegate void InstalledDelegate(Plugin a_plugin);
        /// <summary>
        /// DownloadFinished passes the array of plugin locations collected by ApplyPlugins.
        /// </summary>
        public delegate void InstallAllDone(json opt = default(json));
    }
}
