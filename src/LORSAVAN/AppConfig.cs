using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JBusCore;

namespace LORSAVAN
{
    /// <summary>
    /// <para>FW5, Application level configurations and settings management.</para>
    /// This class is to manage application level configuration.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// This one lock serialises loadAppMode across every session, because the check and the
        /// later set must not interleave.
        /// </summary>
        static object s_resLock = new object();
        /// <summary>
        /// This maps each session id to true once its bridge object has been registered. It is
        /// shared by all sessions; init holds the class lock while it reads and writes it.
        /// </summary>
        static JBusType.json sessionInitJson = new JBusType.json(JBusType.json_t.Object);

        /// <summary>
        /// Application configuration initialization. (internal use only)
        /// </summary>
        /// <returns>returns false if initialized before</returns>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.Synchronized)]
        public static bool init(string sessionid)
        {
            bool ret = false;
            // The cast runs only when the key is present, so an unknown session skips it.
            if (sessionInitJson.ContainsKey(sessionid) && (bool)sessionInitJson[sessionid])
            {
                ret = (bool)sessionInitJson[sessionid];
            }
            if (!ret)
            {
                // A new bridge is created for each call. Nothing here keeps or disposes it.
                JBusBridge jbridge = new JBusBridge(sessionid);
                jbridge.JCall(LORSAVAN.C.sys_call, "addObject", new System.Collections.Generic.Dictionary<string, string>() { { "oriapp", "appconfigMethod" }, { "hostapp", sessionid} } );
                // The flag is set only after the registration call returns. If that call throws,
                // the next call tries registration again.
                sessionInitJson[sessionid] = true;
            }
            return ret;
        }

        /// <summary>
        /// get config value from key
        /// </summary>
        /// <param name="a_key">config identification string.</param>
        /// <returns>config value</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JBusType.json get(string a_key, string sessionid = "")
        {
            // Every accessor calls init first, so the first use by a session always registers the
            // config object before the bus call.
            init(sessionid);

            JBusBridge jbridge = new JBusBridge(sessionid);
            return (JBusType.json)jbridge.JCall(LORSAVAN.C.get, new List<JBusType.JSON>(){new JBusType.JSON(a_key)});
        }

        /// <summary>
        /// set config value by the key
        /// </summary>
        /// <param name="a_key">config identification string</param>
        /// <param name="a_val">config value to set</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void set(string a_key, JBusType.json a_val, string sessionid)
        {
            init(sessionid);

            JBusBridge jbridge = new JBusBridge(sessionid);
            jbridge.JCall(LORSAVAN.C.set, new List<JBusType.JSON>(){new JBusType.JSON(a_key ), a_val.asJSON()});
        }

        /// <summary>
        /// check if config item for the key exists
        /// </summary>
        /// <param name="a_key">config identification string</param>
        /// <returns>bool value for this whether config item exsits</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool exists(string a_key, string sessionid = "")
        {
            init(sessionid);
            JBusBridge jbridge = new JBusBridge(sessionid);
            return jbridge.JCall(LORSAVAN.C.exists, new List<JBusType.JSON>(){new JBusType.JSON(a_key)}).asBool();
        }

        /// <summary>
        /// getModeFileURI
        /// </summary>
        /// <returns>file uri path for app mode configuration json file</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string getModeFileURI(string sessionid)
        {
            string file = "";
            // With no cached mode name, file stays empty and the path points at the mode folder
            // itself plus the extension.
            if (exists(C.appconf_appModeCacheKey, sessionid))
            {
                file = (string)get(C.appconf_appModeCacheKey, sessionid);
            }
            string home = System.Environment.GetEnvironmentVariable(C.homePath);
            string uri = C.appconf_modeFileRelativeURI + file;
            string fullpath = home + uri;
            // The combined path must stay inside the mode folder after normalisation. For example,
            // a cached name "../x" resolves outside it and is rejected before any bus call.
            if (!isWithinBase(home + C.appconf_modeFileRelativeURI, fullpath + C.appconf_modeFileExtension))
            {
                throw new ArgumentException("App mode file name is outside of the mode folder.");
            }
            string path = C.appconf_modeFileURI + fullpath + C.appconf_modeFileExtension;
            return path;
        }

        private static bool isWithinBase(string a_base, string a_path)
        {
            string baseFull = System.IO.Path.GetFullPath(a_base);
            string pathFull = System.IO.Path.GetFullPath(a_path);
            // The comparison is a prefix check that ignores case. A sibling folder whose name
            // begins with the base folder's full name also passes.
            return pathFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// get config mode json from the mode file.
        /// </summary>
        /// <returns>system json</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JBusType.json getModeJson(string sessionid)
        {
            JBusType.json modeObj = new JBusType.json(JBusType.json_t.Object);
            string modeJsonStr = "";
            string modeFileUri = getModeFileURI(sessionid);
            JBusBridge jbridge = new JBusBridge(sessionid);
            bool existsMode = (bool)jbridge.JCall(LORSAVAN.C.appconf_urlExists, modeFileUri);
            if (existsMode)
            {
                modeJsonStr = (string)(JBusType.json)jbridge.JCall(LORSAVAN.C.appconf_readURI, modeFileUri, C.appconf_urlUtf8);
            }
            // A malformed mode file is ignored, and the empty object built at the start is
            // returned instead.
            try
            {
                if (!String.IsNullOrEmpty(modeJsonStr))
                    modeObj = JBusType.json.parse(modeJsonStr);
            }
            catch
            {
            }
            return modeObj;
        }

        /// <summary>
        /// Only loads configuration once, since then all modifications will be take effect to runtime object, but only effects in this run session, reset to file setting on next application start.
        /// Usage: you can simply load mode json, and set other string value, and then use loadAppMode(other string value) to obtain the combined config.
        /// </summary>
        /// <returns>full value of the app mode json configuration</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JBusType.json loadAppMode(string sessionid, string a_args = "")
        {
            lock (s_resLock)
            {
                // The mode is built only once per session. Later calls return the stored value,
                // and a_args is then ignored.
                if (!exists(C.appconf_appModeKey, sessionid))
                {
                    JBusType.json modeObj = getModeJson(sessionid);
                    if (exists(C.appconf_appModeCacheKey, sessionid))
                    {
                        // The cached mode name is copied into the result so that callers can see
                        // which file it came from.
                        modeObj[C.appconf_appModeCacheKey] = get(C.appconf_appModeCacheKey, sessionid);
                    }
                    // a_args must be a JSON object. Each key overwrites the file value of the same
                    // name. A parse failure throws while the lock is held, and the lock is
                    // released on exit.
                    if (a_args != "")
                    {
                        JBusType.json args = JBusType.json.parse(a_args);
                        foreach (JBusType.jsonPair arg in args)
                        {
                            modeObj[arg.key] = arg.value;
                        }
                    }
                    set(C.appconf_appModeKey, modeObj, sessionid);
                }
                return get(C.appconf_appModeKey, sessionid);
            }
        }

        /// <summary>
        /// Saves the app mode json store to disk.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns>Returns true if success</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool setAppMode(JBusType.json mode, string sessionid)
        {
            // The same path check as for reading applies, so a cached name outside the folder
            // throws before anything is written.
            string uri = getModeFileURI(sessionid);
            JBusBridge jbridge = new JBusBridge(sessionid);
            jbridge.JCall(LORSAVAN.C.appconf_writeURI, 
                uri,
                mode.asJSON(), 
                C.appconf_urlUtf8);
            //Update
            set(C.appconf_appModeKey, mode, sessionid);
            // This always returns true. The write call's result is not checked, so a failure
            // appears only as an exception.
            return true;
        }
    }
}
