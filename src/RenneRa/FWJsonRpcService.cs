/*
 * Exposes JSON-RPC methods that a UI front end calls, in one of two ways: most forward a call to
 * WIDGET or SYSTEM functions over a bus bridge bound to the native session id and return its
 * string or json result, and the rest drive the main window. The constructor registers the web
 * service on that bridge before any method runs. Suspend/resume settings and the locale are cached
 * in fields after their first fetch. GUIReady clears the window's RestoringUI flag, which
 * getUISettings reports as GUI_PENDING.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.System.UserProfile;

namespace RenneRa
{
    public class FWJsonRpcService : JsonRpcService
    {
        private LORSAVAN.FWWindow m_mainwindow;
        private Handler m_handler;
        private JBusCore.JBusBridge m_busbridge;
        private string m_nativSessionID;
        /// <summary>
        /// Cached suspend/resume settings; an empty object means they have not been fetched yet, so
        /// getUISettings queries the bus.
        /// </summary>
        private JBusType.json ret_suspendResume = new JBusType.json(JBusType.json_t.Object);
        /// <summary>
        /// Cached locale; an empty string makes getLocale query the bus on its next call.
        /// </summary>
        private string m_locale = "";
        /// <summary>
        /// Static lock shared by every instance, taken by getLocale and getUIThemeName;
        /// getUISettings locks the instance instead, so it is not serialised against those two.
        /// </summary>
        private static object locker = new object();

        public FWJsonRpcService(string a_sessionID, string a_nativeSessionID, LORSAVAN.FWWindow a_window,string a_ns="SYSTEM")
           : base(a_sessionID, a_ns, true, false)
        {
            m_handler = Handler.GetSessionHandler(a_sessionID);
            m_mainwindow = a_window;
            m_nativSessionID = a_nativeSessionID;
            m_busbridge = new JBusCore.JBusBridge(m_nativSessionID);

            // Registers JWEBSERVICE as a WEBSOCKET service for the native session, so the bridge
            // is set up once per service instance.
            m_busbridge.JCall("SYSTEM.useService", "JWEBSERVICE", new Dictionary<string, string> { { "SERVICE_TYPE", "WEBSOCKET" }, { "SESSION_ID", m_nativSessionID } });
        }

        [JsonRpcMethodAttribute("","")]
        public bool GUIReady(bool isBrowser)
        {
            FWLogger.Logger.Performance("JWEBSERVICE", "", "> jRpcSerVice.GUIReady", "> jRpcSerVice.GUIReady", 66);

            // In a browser the main window is neither shown nor asked to save its index page; the
            // other steps run in both cases.
            if (!isBrowser)
            {
                m_mainwindow.setVisible(true);
            }
            var ret = new JBusType.json(JBusType.json_t.Object);
            ret["NO_SUSPEND"] = 0;
            // Sent through the session handler asynchronously with NO_SUSPEND set to 0, so this
            // method returns without waiting for the reply.
            m_handler.JCallAsync("SYSTEM.suspendResume", "> jRpcSerVice.GUIReady", ret);
            if (!isBrowser)
            {
                m_mainwindow.saveIndexPage();
            }
            // From here getUISettings reports GUI_PENDING as true.
            m_mainwindow.RestoringUI = false;
            return true;
        }

        [JsonRpcMethodAttribute("","")]
        public JBusType.json getUISettings(JBusType.json settings)
        {
            lock (this)
            {
                // After the first fetch only GUI_PENDING is refreshed, so later settings arguments
                // are ignored.
                if (ret_suspendResume.Count() != 0)
                {
                    // GUI_PENDING is the negation of RestoringUI, so it is true once the window
                    // has finished restoring.
                    ret_suspendResume["GUI_PENDING"] = (JBusType.json)!m_mainwindow.RestoringUI;
                    return ret_suspendResume;
                }

                var args = new JBusType.json(JBusType.json_t.Object);
                // Any non-object settings value, such as a string or array, is replaced by an
                // empty object.
                if (settings.getType() == JBusType.json_t.Object)
                {
                    args = settings;
                }

                // Blocks until the window reports the UI ready before the bus is queried.
                m_mainwindow.waitUIReady();
                ret_suspendResume = (JBusType.json)m_busbridge.JCall("WIDGET.getWC3SettingsSuspendResume", new List<JBusType.JSON> { (JBusType.JSON)args });
                ret_suspendResume["GUI_PENDING"] = (JBusType.json)!m_mainwindow.RestoringUI;
                return ret_suspendResume;
            }
        }
        
        [JsonRpcMethodAttribute("", "")]
        public string getGeoLocale()
        {
            var res = m_busbridge.JCall("WIDGET.getGeoLocale", new List<JBusType.JSON>()).asString();
            return res;
        }
        private static List<string> safeLanguages()
        {
            // Normalises each user-preferred language through the Language class and returns its
            // LanguageTag.
            return GlobalizationPreferences.Languages.Select(a => new Windows.Globalization.Language(a).LanguageTag).ToList();
        }

        [JsonRpcMethodAttribute("", "")]
        public bool setLocale(string langCode)
        {
            // Reloads strings only when the code changes and reports whether it did; setting "fr"
            // twice returns true, then false.
            if (m_locale != langCode)
            {
                m_locale = langCode;
                reloadStrings();
                return true;
            }
            return false;
        }

        public bool reloadStrings()
        {
            // Runs loadLocalisation on the thread pool and blocks until it ends; an exception
            // there surfaces from Wait as an AggregateException.
            var task = Task.Run(() => m_mainwindow.loadLocalisation());
            task.Wait();
            return true;
        }

        [JsonRpcMethodAttribute("", "")]
        public string getLocale(bool a_force)
        {
            lock (locker)
            {
                // A forced call, or an empty cache, asks the bus, passing the force flag on, and
                // stores the answer; otherwise the cached value is returned.
                if (a_force || String.IsNullOrEmpty(m_locale))
                {
                    m_locale = m_busbridge.JCall("WIDGET.getLocale", new List<JBusType.JSON> { new JBusType.JSON(a_force) }).asString();
                    return m_locale;
                }

                return m_locale;
            }
        }


        /// <summary>
        /// Not marked as an RPC method, so only code in the same process can call it.
        /// </summary>
        public void setZoomRatio(int ratio)
        {
            m_busbridge.JCall("WIDGET.setZoomRatioStr", new List<JBusType.JSON> { new JBusType.JSON(ratio) });
        }

        [JsonRpcMethodAttribute("", "")]
        public string getUIThemeName()
        {
            string name;
            lock (locker)
            {
                name = "FlatUI_DEV";
                // The bus result replaces the previous value in every case.
                name = m_busbridge.JCall("WIDGET.getUIThemeName", new List<JBusType.JSON>()).asString();
                return name;
            }
        }

        [JsonRpcMethodAttribute("", "")]
        public string getResolutionScale()
        {
            var res = m_busbridge.JCall("WIDGET.getWC3ResolutionscaleWithFlags", new List<JBusType.JSON>()).asString();
            return res;
        }

        [JsonRpcMethodAttribute("", "")]
        public JBusType.json createFolder(string fullPath)
        {
            JBusType.json ret = true;
            // The bus result replaces the initial true.
            ret = (JBusType.json)m_busbridge.JCall("WIDGET.createFolder", new List<JBusType.JSON> { new JBusType.JSON(fullPath) });
            return ret;
        }

        [JsonRpcMethodAttribute("", "")]
        public string getAppDataPath()
        {
            var res = m_busbridge.JCall("WIDGET.getAppDataPath", new List<JBusType.JSON>()).asString();
            return res;
        }

        [JsonRpcMethodAttribute("", "")]
        public bool connectServer(string path, string server, string port, string folder)
        {
            bool ret = m_mainwindow.connectServer(path, server, port, folder);
            return ret;
        }

        [JsonRpcMethodAttribute("", "")]
        public string getAppVersion()
        {
            String ret;
            var assem = Assembly.GetExecutingAssembly();
            // Reads the file version from the metadata of the executing assembly's file on disk.
            var prod = FileVersionInfo.GetVersionInfo(assem.Location);
            ret = prod.FileVersion;
            return ret;
        }

        [JsonRpcMethodAttribute("", "")]
        public bool RestoreUI()
        {
            return m_mainwindow.RestoreUI();
        }

        [JsonRpcMethodAttribute("", "")]
        public string getDomainName()
        {
            var res = m_busbridge.JCall("WIDGET.getDomainName", new List<JBusType.JSON>()).asString();
            return res;
        }

        [JsonRpcMethodAttribute("", "")]
        public string getIPAddress()
        {
            var res = m_busbridge.JCall("WIDGET.getWC3IPAddress", new List<JBusType.JSON>()).asString();
            return res;
        }

        [JsonRpcMethodAttribute("", "")]
        public string getOSVersion()
        {
            String res = m_busbridge.JCall("WIDGET.getOS", new List<JBusType.JSON>()).asString();
            return res;
        }
    }
}
