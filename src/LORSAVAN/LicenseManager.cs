/*
 * Keeps a session's licenses in a cache, each a ManagedLicense that forwards calls over a
 * JBusBridge to SHARK methods in the core, and exposes handle-based JSON-RPC methods over them.
 * GetLicenseHandle is the entry point: it restores the license file from its backup alias, caches
 * the license under the URI string it returns as the handle, activates it and falls back to
 * creating a trial. The other public methods look that handle up in licenseCache. A task chain
 * started in the constructor re-checks each cached license every 30 seconds and tries to restore
 * any that fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LORSAVAN
{
    using RenneRa;
    using JBusType;
    using JBusCore;

    public class LicenseManager : JsonRpcService
    {
        /// <summary>
        /// Each method is one bridge call; licenseCheckStarted records whether the info was sent
        /// and a check kicked off, so IsLicensed and GetRemainingTime activate first when it is
        /// false.
        /// </summary>
        class ManagedLicense
        {
            bool licenseCheckStarted = false;
            JBusBridge licenseJcom;

            public string Name { get; private set; }
            public string Prefix { get; private set; }
            public string Uri { get; private set; }
            public string Alias { get; private set; }
            public string Password { get; private set; }
            public string Note { get; private set; }
            public string Hint { get; private set; }

            /// <summary>
            /// System.Uri throws unless remotePath and alias parse as absolute URIs, and its
            /// normalized text can differ from the raw a_uri used as the cache key.
            /// </summary>
            public ManagedLicense(JBusBridge j, string name, string prefix, string remotePath, string alias, string password)
            {
                licenseJcom = j;
                Name = name;
                Prefix = prefix;
                Uri = new System.Uri(remotePath).ToString();
                Alias = new System.Uri(alias).ToString();
                Password = password;
                Note = "work";
                Hint = "work";
            }

            /// <summary>
            /// Sending new info clears the flag, since a check kicked off earlier no longer applies
            /// to it.
            /// </summary>
            private void setLicenseInfo()
            {
                licenseJcom.JCall("SHARK.setLicenseInfo", new List<JSON> { new JSON((object)Name), new JSON((object)Prefix), new JSON((object)Uri), new JSON((object)Password), new JSON((object)Note), new JSON((object)Hint), });
                licenseCheckStarted = false;
            }

            /// <summary>
            /// The flag is set whether or not the kickoff reports success.
            /// </summary>
            public bool Activate()
            {
                setLicenseInfo();
                bool started = licenseJcom.JCall("SHARK.kickoffLicenseCheck", new List<JSON>()).asBool();
                licenseCheckStarted = true;
                return started;
            }

            public bool IsLicensed()
            {
                if (!licenseCheckStarted)
                {
                    Activate();
                }
                return licenseJcom.JCall("SHARK.isValid", new List<JSON>()).asBool();
            }

            public bool CreateTrial()
            {
                return licenseJcom.JCall("SHARK.regenerateTrial", new List<JSON>()).asBool();
            }

            public Int64 GetRemainingTime()
            {
                if (!licenseCheckStarted)
                {
                    Activate();
                }
                return licenseJcom.JCall("SHARK.getDaysLeft", new List<JSON>()).asInt64();
            }
        }

        Dictionary<string, ManagedLicense> licenseCache;

        private JBusBridge coreJbus;
        private string sessionId;

        Handler ActiveHandler;
        Task LicenseWatch;

        [MethodImpl(MethodImplOptions.NoInlining)] public LicenseManager(string a_jsonrpcSessionId = "", string a_ns = "LICENSEMANAGER") : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            sessionId = a_jsonrpcSessionId;

            coreJbus = new JBusBridge("FW5JBusCore", sessionId);
            ActiveHandler = Handler.GetSessionHandler(sessionId);

            licenseCache = new Dictionary<string, ManagedLicense>();
            LicenseWatch = Task.Delay(30000).ContinueWith(t => { updateCachedLicenseData(); });
        }

        /// <summary>
        /// A license that fails the check is restored first from keys/{Prefix}/{Name}.sLic, then
        /// from the backup at Alias, and a console message names the handle if it is still invalid.
        /// The next pass is scheduled only after this loop ends, 30 s later, so passes of this
        /// chain never overlap.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] void updateCachedLicenseData()
        {
            foreach (KeyValuePair<string, ManagedLicense> item in licenseCache)
            {
                item.Value.Activate();
                if (!item.Value.IsLicensed())
                {
                    RestoreLicense(item.Value);
                    SyncLicense(item.Value.Uri, item.Value.Alias, true);

                    if (!item.Value.IsLicensed())
                    {
                        ActiveHandler.JCall("console.message", new object[] { $"License manager: Unable to retrieve license for {item.Key}", "" });
                    }
                }
            }
            LicenseWatch = Task.Delay(30000).ContinueWith(t => { updateCachedLicenseData(); });
        }

        /// <summary>
        /// Returns false only when a call throws; an empty or missing key file writes nothing and
        /// still returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool RestoreLicense(ManagedLicense a)
        {
            try
            {
                string pPath = $"keys/{a.Prefix}/{a.Name}.sLic";
                string serializedLicense = (string)ActiveHandler.JCall("util.readFile", pPath, "keys");

                if (!string.IsNullOrEmpty(serializedLicense))
                {
                    ActiveHandler.JCall("util.writeFile", new object[] { a.Uri, serializedLicense, "work" });
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With a_restore true copies a_alias to a_path, otherwise a_path to a_alias; returns
        /// false, copying nothing, when the source does not exist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool SyncLicense(string a_path, string a_alias, bool a_restore)
        {
            if (a_restore)
            {
                if ((bool)ActiveHandler.JCall("util.isFileExists", new object[] { a_alias })) // backup available on server. restore/sync local
                {
                    var data = (string)ActiveHandler.JCall("util.readFile", a_alias, "work");
                    ActiveHandler.JCall("util.writeFile", new object[] { a_path, data, "keys" });
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if ((bool)ActiveHandler.JCall("util.isFileExists", new object[] { a_path })) // We need it locally to update server
                {
                    var data = (string)ActiveHandler.JCall("util.readFile", a_path, "keys");
                    ActiveHandler.JCall("util.writeFile", new object[] { a_alias, data, "work" });
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A URI already cached returns at once, ignoring the other arguments. Otherwise the backup
        /// is restored before activation so the first check can find it; if the constructor throws,
        /// nothing is cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string GetLicenseHandle(string a_name = "", string a_prefix="", string a_uri="", string a_alias = "", string a_password = "")
        {
            if (licenseCache.ContainsKey(a_uri))
            {
                return a_uri;
            }

            // restore from backup
            SyncLicense(a_uri, a_alias, true);

            ManagedLicense license = new ManagedLicense(coreJbus, a_name, a_prefix, a_uri, a_alias,  a_password);
            licenseCache.Add(a_uri, license);

            // On failed activation a trial is created and the local file pushed to the backup,
            // whether or not the trial call succeeded.
            if (!license.Activate())
            {
                license.CreateTrial();
                SyncLicense(a_uri, a_alias, false);
            }

            return a_uri;
        }

        /// <summary>
        /// Only drops the cached wrapper, which also takes it out of later background passes; no
        /// bridge call is made.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool CloseLicenseHandle(string a_handle)
        {
            if (!licenseCache.ContainsKey(a_handle))
            {
                return false;
            }
            
            licenseCache.Remove(a_handle);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string CreateNewTrial(string a_handle)
        {
            if (!licenseCache.ContainsKey(a_handle))
            {
                return "InvalidHandle";
            }

            return licenseCache[a_handle].CreateTrial() ? "success" : "failure";
        }

        /// <summary class="user">
        /// Trigger a license check
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string LoadLicense(string a_handle)
        {
            // Each call re-sends the license info and kicks off a fresh check.
            if (!licenseCache.ContainsKey(a_handle))
            {
                return "InvalidHandle";
            }
            else if(licenseCache[a_handle].Activate())
            {
                return "success";
            }
            return "failure";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool IsValid(string a_handle)
        {
            if (!licenseCache.ContainsKey(a_handle))
            {
                return false;
            }

            ManagedLicense license = licenseCache[a_handle];
            var isValid = license.IsLicensed();            

            // The local file is pushed to the backup after every check, valid or not.
            SyncLicense(license.Uri, license.Alias, false);

            return isValid;
        }

        /// <summary>
        /// Only "daysleft" is recognised; other keys return an empty string. For "daysleft" the
        /// handle must be cached, as the dictionary indexer throws KeyNotFoundException otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string GetProperty(string a_handle, string a_key)
        {
            switch(a_key)
            {
                case "daysleft":
                    return licenseCache[a_handle].GetRemainingTime().ToString();
            }
            return "";
        }
    }
}
