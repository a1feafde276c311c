using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Printing; 
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using Microsoft.Win32;
using System.Threading.Tasks;
using Microsoft.Samples.Printing.PrinterExtension;

namespace MELLATEC
{
    /// <summary>
    /// JSON-RPC service that wires the "pb" and "pt" URL schemes into a UrlResolver, checks helper
    /// executables through the native bridge, and merges upgraded printer settings into the stored
    /// ones.
    /// </summary>
    public class DSDK : RenneRa.JsonRpcService
    { 
        private PrintSpooler   m_print;
        private License        m_license;
         
        public PrintTicketHelper.PrintTicket m_pthelper;
        private AlviZoPrintTicketResolver m_ptresolver;
        private PrintTicketHelper.PrintTicketRpcService m_ptrpc;
         

        private String m_nativeSessionId;
        private String m_sessionid;

        private RenneRa.Handler m_JSON;
        private LORSAVAN.UrlResolver m_Resolver;
        private bool m_RPCInit = false;
        
        List<Object> drivers = new List<object>(); 
         
        public DSDK(string a_sessionId, String a_nativeSessionid, String a_ns = "DSDK") : base(a_sessionId, a_ns, true, false)
        {
            m_sessionid = a_sessionId;
            m_nativeSessionId = a_nativeSessionid;
            m_JSON = RenneRa.Handler.GetSessionHandler(m_sessionid);
        }

        /// <summary>
        /// Signals tipsReady exactly once on every path that completes: immediately when no tips
        /// server is configured or tips are local, otherwise from the background task.
        /// </summary>
        static public void tipsDownload(String sessionID, String nativeSessionID,LORSAVAN.FWWindow fwwnd)
        {
            RenneRa.Handler theJSON = RenneRa.Handler.GetSessionHandler(sessionID);
            String server = (String)theJSON.JCall("server2Str", new object[] { "tipsServer", "" });
            bool localtips = false;
            if (!String.IsNullOrEmpty(server))
            {
                String tipsmode = (String)theJSON.JCall("server2Str", new object[] { "tipsMode", "" });
                if (tipsmode == "http://127.0.0.1:9288/fW6~tips")
                {
                    localtips = true;
                }
            }
            if(String.IsNullOrEmpty(server) || localtips)
            {
                fwwnd.tipsReady();
            }
            else
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    JBusCore.JBusBridge _spooler = new JBusCore.JBusBridge(nativeSessionID);
                    String tipsserver = (String)theJSON.JCall("server2Str", new object[] { "tipsServer", "" });
                    bool reqloadtips = true;
                    bool marktips = false;
                    // For a remote tips server, the feed is downloaded only when the spooler state
                    // is "loaded" or "loading". Any other state skips the download.
                    if (tipsserver != "http://127.0.0.1:9288/fW6~tips")
                    {
                        string serverres = (string)_spooler.JCall("GetString", new List<JBusType.JSON>());
                        if (serverres == "loaded" || serverres == "loading")
                        {
                            marktips = true;
                        }
                        else
                        {
                            reqloadtips = false;
                        }
                    }

                    if(!reqloadtips)
                    {
                        fwwnd.tipsReady();
                        return;
                    }

                    // The configured user agent is appended to the stored HTTP data, or to a new
                    // empty value when none is stored.
                    JBusType.json httpdata;
                    if (LORSAVAN.AppConfig.exists("_httpdata", nativeSessionID))
                    {
                        httpdata = LORSAVAN.AppConfig.get("_httpdata", nativeSessionID);
                        httpdata.push(new object[] { LORSAVAN.AppConfig.get("user-agent", nativeSessionID) });
                    }
                    else
                    {
                        httpdata = new JBusType.json(default(JBusType.json_t));
                        httpdata.push(new object[] { LORSAVAN.AppConfig.get("user-agent", nativeSessionID) });
                    }

                    JBusType.json request = new JBusType.json(JBusType.json_t.Object);
                    request["url"] = server;
                    // Timeout is 3000, presumably milliseconds, so a slow server delays tipsReady
                    // only briefly.
                    request["timeout"] = 3000;
                    var read_result = (JBusType.json)_spooler.JCall("downloadfile", new object[] { request.asJSON(), httpdata.asJSON() });
                    if ((bool)read_result["ret"])
                    {
                        if (read_result.ContainsKey("data"))
                        {
                            if (read_result["data"].ContainsKey("USER_SLNAME"))
                            {
                                LORSAVAN.AppConfig.set("_AdminData", read_result["data"]["USER_SLNAME"], nativeSessionID);
                            }
                        }

                        if (marktips)
                        {
                            _spooler.JCall("setTipsState", "loading");
                        }

                        if (read_result.ContainsKey("data"))
                        {
                            if (read_result["data"].ContainsKey("USER_APUSER"))
                            {
                                LORSAVAN.AppConfig.set("_CloudVersion", (JBusType.json)"http://127.0.0.1:9288/fW6~tips", nativeSessionID);
                            }
                        }
                    }
                    else
                    {
                        // The tips state is set to "nokey" for status 40401 and "overdue" for
                        // 40402. A failed load is logged for any status value.
                        if (read_result.ContainsKey("status"))
                        {
                            if ((String)read_result["status"] == "40401")
                            {
                                _spooler.JCall("setTipsState", "nokey");
                            }
                            if ((String)read_result["status"] == "40402")
                            {
                                _spooler.JCall("setTipsState", "overdue");
                            } 
                            JBusType.json Res = new JBusType.json(JBusType.json_t.Object);
                            Res["loadUpdate"] = 0;
                            Res["data"] = false; 
                            _spooler.JCall("logger", new List<JBusType.JSON> { new JBusType.JSON("loadUpdate"), Res.asJSON() }); 
                        }
                    }
                    fwwnd.tipsReady();
                });
            }
        }

        public bool upgradeQPB(string sessionID, string nativeSessionID,PrinterExtensionEventArgs a_info,LORSAVAN.UrlResolver a_resolver,string a_printerName = "")
        {
            String printer = a_printerName;
            // An explicit printer name wins, and the queue name is used only when none was given.
            if (a_info != null && printer == "")
            {
                printer = a_info.Queue.Name;
            }

            JBusCore.JBusBridge _spooler = new JBusCore.JBusBridge(nativeSessionID);
            RenneRa.Handler theJSON = RenneRa.Handler.GetSessionHandler(sessionID);
            bool bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/config.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() {{ "config", "dependent/fwInstall/config.exe" }, { "state", nativeSessionID}}); 
            }
            bres = (bool)_spooler.JCall("checkextension", "fPortrait.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "fPortrait.exe" }, { "state", nativeSessionID } });
            }
            //initialize PBResolver 
            if (!a_resolver.HasScheme("pb"))
            {
                a_resolver.AddScheme(new LORSAVAN.PBResolver(m_sessionid));
            }
            LORSAVAN.UrlResolverScheme pbScheme = a_resolver.GetScheme("pb");
            if (!pbScheme.hasHost("queueProps"))
            {
                // Uses the field m_Resolver rather than a_resolver, so this needs m_Resolver to
                // have been set by initPBResolver.
                pbScheme.addHost(new QueuePropertyBagResolver(m_Resolver, printer, a_info, sessionID, nativeSessionID)); 
            }

            //upgradeqpb 
            JBusType.json outdata = (JBusType.json)_spooler.JCall("getCheckFilePath", printer, "fW_proc.json");
            if ((string)outdata == "")
            {
                return false;
            }
            JBusType.json fw_proc = JBusType.json.parse((string)outdata);

            string server_fw_version = (string)theJSON.JCall("server2Str", "canMenuFwVersionSv", "");//from server
            // No upgrade happens without a server version or a recorded version, or when the
            // versions already match. Each of these cases returns false and writes nothing.
            if (server_fw_version == "" || !fw_proc.ContainsKey("_fwversion"))
            {
               return false;
            }
            if((string)fw_proc["_fwversion"] == server_fw_version)
            {
                return false;
            }
             
            // The stored settings come from fw_poargs.json, where the merge result is written back.
            JBusType.json upg_poarg = (JBusType.json)_spooler.JCall("getCheckFilePath", printer, "fw_poargs.json");
            if ((string)upg_poarg == "")
            {
                return false;
            }
            JBusType.json fw_poarg = JBusType.json.parse((string)upg_poarg);

            if (fw_proc.ContainsKey("upg_pro"))
            {
                JBusType.json up = JBusType.json.parse((string)fw_proc["upg_pro"]);

                string upname = "";
                string uporigname = "";
                if (fw_poarg.ContainsKey("upg"))
                {
                    JBusType.json upg = fw_poarg["upg"];
                    uporigname = upg.ToUTF8();
                }
                   
                if (fw_proc.ContainsKey("upg"))
                {
                    JBusType.json fwp = fw_proc["upg"];
                    upname = fwp.ToUTF8();
                }

                // Extra keys listed under "<upg>fw_01" are appended to the upgrade list only when
                // the stored "upg" name differs from the new one, so they apply once per change of
                // upgrade name.
                string upnamefw01 = upname + "fw_01";
                if (fw_proc.ContainsKey(upnamefw01) && uporigname != upname)
                {
                    //new fw_01_add
                    JBusType.json add_fw01 = JBusType.json.parse((string)fw_proc[upnamefw01]);
                    foreach (JBusType.json v in add_fw01)
                    {
                       up.push(new object[] { v });
                    }
                }

                // Each entry of the upgrade list names a top-level key whose value is a JSON
                // string. If both the new and stored values parse to objects, stored sub-values
                // are kept unless the sub-key itself appears in the upgrade list. Anything else
                // takes the new value whole.
                foreach (JBusType.json item in up)
                {
                    string upkey = item.ToUTF8();
                    if (fw_proc.ContainsKey(upkey))
                    {
                        try
                        {
                            JBusType.json upnew = JBusType.json.parse((string)fw_proc[upkey]);
                            JBusType.json uporig = JBusType.json.parse((string)fw_poarg[upkey]);
                            if (upnew.getType() == JBusType.json_t.Object && uporig.getType() == JBusType.json_t.Object)
                            {
                                JBusType.json jneworig = new JBusType.json(JBusType.json_t.Object);
                                foreach (JBusType.jsonPair pair in upnew)
                                {
                                    string subkey = pair.key;
                                    // A sub-key listed in the upgrade list is always overwritten.
                                    // For example, with up = ["a","x"], stored {"x":1,"y":2} and
                                    // new {"x":5,"y":9,"z":0}, the result is {"x":5,"y":2,"z":0}.
                                    if (uporig.ContainsKey(subkey) && up.Exists(subkey)==false)
                                    {
                                        jneworig[subkey] = uporig[subkey];
                                    }
                                    else
                                    {
                                        jneworig[subkey] = pair.value;
                                    }
                                }
                                fw_poarg[upkey] = jneworig.stringify(false);
                            }
                            else
                            {
                                fw_poarg[upkey] = fw_proc[upkey];
                            }
                        }
                        catch (Exception e)
                        {
                            fw_poarg[upkey] = fw_proc[upkey];
                        }
                     }
                }
                 
            }

            // After the merge, the stored settings have exactly the key set of the new file:
            // missing keys are added here, and keys the new file lacks are removed below.
            foreach (JBusType.jsonPair itemnew in fw_proc)
            {
                string newkey = itemnew.key;
                if (fw_poarg.ContainsKey(newkey) == false)
                {
                    fw_poarg[newkey] = fw_proc[newkey];
                }
            }
              
            // Keys are collected first and removed afterwards because removing from fw_poarg while
            // enumerating it would invalidate the enumeration.
            List<string> deletekeys = new List<string> { };

            foreach (JBusType.jsonPair value in fw_poarg)
            {
                string oldkey = value.key;
                if (fw_proc.ContainsKey(oldkey) == false)
                {
                    deletekeys.Add(oldkey);
                }
            }

            foreach (var deletekey in deletekeys)
            {
                fw_poarg.Remove(deletekey);
            }

            theJSON.JCall("writeFile", "dependent/fwInstall/config.exe/fw_poargs.json", fw_poarg, "false"); 

            return true;
        }

        public async Task initPBResolver(PrinterExtensionEventArgs a_info,LORSAVAN.UrlResolver a_resolver,string a_printerName = "")
        {
            // Runs only once per instance. The flag is set before any work, so a later call
            // returns early even if this first call throws partway through.
            if (m_RPCInit)
            {
                return;
            }
            m_RPCInit = true;
            m_Resolver = a_resolver;
            String printer = a_printerName;
            if (a_info != null)
            {
                if (printer == "")
                {
                    printer = a_info.Queue.Name;
                }
                // With a context, the queue name is used when no printer name was given. Without a
                // context, the printer name is taken as given, possibly empty.
                drivers.Add(new DriverInfo(m_sessionid, m_nativeSessionId, a_info, "pg(42)"));
            }
            else
            {
                drivers.Add(new DriverInfo(m_sessionid, m_nativeSessionId, a_printerName, "pg(42)"));
            }


            JBusCore.JBusBridge _spooler = new JBusCore.JBusBridge(m_nativeSessionId);
            bool bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/config.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/config.exe" }, { "state", m_nativeSessionId } });
            }

            //initialize PBResolver 
            if (!a_resolver.HasScheme("pb"))
            {
                a_resolver.AddScheme(new LORSAVAN.PBResolver(m_sessionid));
            }
            LORSAVAN.UrlResolverScheme pbScheme = a_resolver.GetScheme("pb");
            if (!pbScheme.hasHost("user"))
            {
                pbScheme.addHost(new UserPropertyBagResolver(m_Resolver, printer, a_info, m_sessionid, m_nativeSessionId));
            }
            if (!pbScheme.hasHost("queueProps"))
            {
                pbScheme.addHost(new QueuePropertyBagResolver(m_Resolver, printer, a_info, m_sessionid, m_nativeSessionId));
            }
        }

        public async Task initDSDK(PrinterExtensionEventArgs a_info, LORSAVAN.UrlResolver a_resolver, string a_printerName = "")
        {
            JBusCore.JBusBridge _spooler = new JBusCore.JBusBridge(m_nativeSessionId);
            bool bres = (bool)_spooler.JCall("checkextension", "fPortrait.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "fPortrait.exe" }, { "state", m_nativeSessionId } });
            }
            bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/config.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/config.exe" }, { "state", m_nativeSessionId } });
            }

            // initPBResolver must run first, because it sets m_Resolver, which the helper branch
            // below uses.
            if (!m_RPCInit)
            {
                await initPBResolver(a_info, a_resolver, a_printerName);
            }

            // Without a print-ticket helper, the spooler is built from the session key and any
            // failure is swallowed, so m_print may stay unset. With a helper, the "pt" scheme is
            // also registered on m_Resolver.
            if (m_pthelper == null)
            {
                try
                {
                    String key = (String)m_JSON.JCall("key", new object[] { });
                    m_print = new PrintSpooler(key, m_sessionid, m_nativeSessionId, "pg(551)");
                    _spooler.JCall("logger", "printer", new Dictionary<string, string>() { { "state", m_nativeSessionId }, { "ps", key } });
                }
                catch(Exception e)
                {
                }              
            }
            else
            {
                m_pthelper.doload();
                m_print = new PrintSpooler(m_pthelper, m_sessionid, m_nativeSessionId, "pg(551)");
                m_ptrpc = new PrintTicketHelper.PrintTicketRpcService(m_pthelper, m_sessionid, m_nativeSessionId, "d055af17-c08c-493b-bc52-6f1e00dd074d");
                m_ptresolver = new AlviZoPrintTicketResolver(m_pthelper);
                m_Resolver.AddScheme(m_ptresolver);
            }
            m_license = new License(m_sessionid, "license", m_nativeSessionId); 
        }
 
        [RenneRa.JsonRpcMethod("", "")]
        public JBusType.json GetPrinters()
        {
            return default(JBusType.json);
        }

        /// <summary>
        /// Cached for the process lifetime. Once non-empty it is returned without any checks or
        /// resolver setup on later calls.
        /// </summary>
        static String m_instanceId = "";
        static public String getInstanceId(String a_printerName,LORSAVAN.UrlResolver a_resolver,String sessionid,String nativeSessionID)
        {
            return getInstanceId(a_printerName, a_resolver, sessionid, null, nativeSessionID);
        }
        static public String getInstanceId(String a_printerName, LORSAVAN.UrlResolver a_resolver, String sessionid, PrinterExtensionEventArgs a_context, String nativeSessionID) {
            if(m_instanceId != "")
            {
                return m_instanceId;
            }
            JBusCore.JBusBridge _spooler = new JBusCore.JBusBridge(nativeSessionID);
            bool bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/config.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/config.exe" } });
            }
            bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/utils.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "state", nativeSessionID } });
            }
            if (!_spooler.JCall("checkextension", "dependent/fwInstall/update.exe").asBool())
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/update.exe" }, { "state", nativeSessionID } });
            }
            bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/config.exe");
            if (!bres)
            {
                _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/config.exe" }, { "state", nativeSessionID } });
            }

            // Registration of fPortrait.exe runs only when there is no printer-extension context.
            if (a_context == null)
            {
                bres = (bool)_spooler.JCall("registerApp", "fPortrait.exe");
                if (!bres)
                {
                    _spooler.JCall("logger", "txformError", new Dictionary<string, string>() { { "state", nativeSessionID} });
                }
                bres = (bool)_spooler.JCall("checkextension", "fPortrait.exe");
                if (!bres)
                {
                    _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "fPortrait.exe" }, { "state", nativeSessionID } });
                }
                bres = (bool)_spooler.JCall("checkextension", "dependent/fwInstall/config.exe");
                if (!bres)
                {
                    _spooler.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/config.exe" }, { "state", nativeSessionID } });
                }
            }
            RenneRa.Handler theJSON = RenneRa.Handler.GetSessionHandler(sessionid);
            // When the "pb" scheme is missing, it is registered here with both the user and queue
            // hosts. An existing "pb" scheme is left as is, even if it lacks one of these hosts.
            if (a_resolver != null && !a_resolver.HasScheme("pb"))
            {
                LORSAVAN.PBResolver pb = new LORSAVAN.PBResolver(sessionid);
                pb.addHost(new UserPropertyBagResolver(a_resolver, a_printerName, a_context, sessionid, nativeSessionID));
                pb.addHost(new QueuePropertyBagResolver(a_resolver, a_printerName, a_context, sessionid, nativeSessionID));
                a_resolver.AddScheme(pb);
            }
            string uidkey = "pguid";
            try
            {
                m_instanceId = (String)theJSON.JCall("server2Str", uidkey, "");
            }catch(Exception e)
            {
                m_instanceId = "";
            }
            
            
            // A blank or failed lookup produces a fresh GUID that is persisted under "pguid". A
            // failed write is ignored, so the cached ID still serves this process.
            if (String.IsNullOrWhiteSpace(m_instanceId))
            {
                m_instanceId = Guid.NewGuid().ToString();
                try
                {
                    theJSON.JCall("writeFile", uidkey + "/uuid.xml", m_instanceId, "false");
                }catch(Exception e) { }       
            }

            return m_instanceId;
        }
     
        [RenneRa.JsonRpcMethod("", "")]
        public bool initPTResolver(bool reset)
        {
            JBusCore.JBusBridge jbus = new JBusCore.JBusBridge(m_nativeSessionId);


            bool bres = (bool)jbus.JCall("checkextension", "dependent/fwInstall/config.exe");
            if (!bres)
            {
                jbus.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "dependent/fwInstall/config.exe" } });
            }
            bres = (bool)jbus.JCall("checkextension", "fPortrait.exe");
            if (!bres)
            {
                jbus.JCall("logger", "extensionState", new Dictionary<string, string>() { { "config", "fPortrait.exe" } });
            }

            // An existing "alvizo" scheme is kept unless reset is requested. Otherwise it is removed
            // and rebuilt from fresh order, parameter and device data.
            if (m_Resolver.HasScheme("alvizo") && !reset)
            {
                return true;
            }
            m_Resolver.RemoveScheme("alvizo");

            RenneRa.Handler theJSON = RenneRa.Handler.GetSessionHandler(m_sessionid);
            String key = (String)m_JSON.JCall("key", new object[] { });
            JBusType.json orderdata = (JBusType.json)jbus.JCall("getorderdataSafe", key);
            // A string result from the safe order-data call is treated as unusable, and the plain
            // call is used instead.
            if (orderdata.getType() == JBusType.json_t.String)
            {
                orderdata = (JBusType.json)jbus.JCall("getorderdata", key);
            }
            // The previous RPC instance under this fixed ID is removed before a new
            // PrintTicketRpcService registers under the same ID.
            theJSON.RemoveInstance("d055af17-c08c-493b-bc52-6f1e00dd074d");
            JBusType.json paramdata = (JBusType.json)jbus.JCall("gettmdata", key, orderdata.asJSON());
            JBusType.json dgdata = (JBusType.json)jbus.JCall("dgetdata", key);
            // Both payloads must be well-formed XML. XElement.Parse throws otherwise, and the
            // exception propagates out of this RPC method.
            PrintTicketHelper.PrintTicket pt = new PrintTicketHelper.PrintTicket(XElement.Parse(dgdata.ToUTF8()), XElement.Parse(paramdata.ToUTF8()), m_sessionid, m_nativeSessionId);
            PrintTicketHelper.PrintTicketRpcService ptrpc = new PrintTicketHelper.PrintTicketRpcService(pt, m_sessionid, m_nativeSessionId, "d055af17-c08c-493b-bc52-6f1e00dd074d");
            m_Resolver.AddScheme(new AlviZoPrintTicketResolver(pt));
            return true;
        }
    }
}
