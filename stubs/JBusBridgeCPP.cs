// Stand-in for the native engine behind JBusCore.JBusBridge. It runs no native module: per native
// session it keeps what the managed side hands it and answers each command that a job sends
// plainly, computed from its parameters. A "set" command stores its last parameter (or each entry
// of an object parameter) under the other parameters, and the matching "get" and "exists"
// commands read a copy of it back ("SetPrinterData"/"GetPrinterData"), and "clear" drops what a
// module holds. The commands in s_commands answer from the files, settings and environment of this
// machine: file commands work over System.IO, the state machine keeps the values it is given (its
// rules engine is not rebuilt), the SNMP module and its transport reach SnmpDevice, an mDNS
// datagram is decoded with the DNS package, and a notice whose answer the caller ignores answers
// true (a device's status goes to the log). The engine starts no call of its own: it never sends a
// name back into the managed session. Any other command fails with a "Method not found" error that
// names it. Licence and trial commands are never served.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using JBusType;
using RenneRa;

namespace JBusCore
{
    public class JBusBridgeCPP
    {
        private static readonly Dictionary<string, Dictionary<string, JSON>> s_stores = new Dictionary<string, Dictionary<string, JSON>>();

        private static readonly Regex s_verb = new Regex(@"^(?<family>.*?)(?<verb>set|get|exists)(?<noun>[A-Z_]\w*)?$", RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, Func<JBusBridgeCPP, List<JSON>, JSON>> s_commands = new Dictionary<string, Func<JBusBridgeCPP, List<JSON>, JSON>>
        {
            // The engine's own registrations and notices: their callers ignore the answer.
            { "sys_call", (e, p) => new JSON(true) },
            { "SYSTEM.useService", (e, p) => new JSON(true) },
            { "checkextension", (e, p) => new JSON(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p[0].asString()))) },
            { "logger", (e, p) => Log(new JSON(p).stringify(false), e.m_target) },

            // URL resolver: the engine holds no resolver of its own; a filter selects with JSONPath.
            { "hasUrlResolver", (e, p) => new JSON(false) },
            { "data_filter", (e, p) => Filter(p[0], p[1].asString()) },
            { "tips.cfg.resolver", (e, p) => TipsConfig(p[0].asString()) },
            { "/pb/get.v1", (e, p) => e.PbGet(p[0].asString(), p[1].asString()) },
            { "/pb/set.v1", (e, p) => Keep(e, "/pb/" + p[0].asString(), JSON.parse(p[1].asString())) },
            { "/info/ie.v1", (e, p) => new JSON("") }, // no Internet Explorer on this machine
            { "/info/device.v1", (e, p) => new JSON(new JSON(new Dictionary<string, string> { { "name", Environment.MachineName }, { "os", Environment.OSVersion.ToString() } }).stringify(false)) },
            { "getPlatform", (e, p) => new JSON(Environment.OSVersion.Platform.ToString()) },
            { "getDevice", (e, p) => new JSON(Environment.MachineName) },

            // State machine: the values given are the state; the rules are kept, not run.
            { "SM_setValues", (e, p) => SetValues(e, p) },
            { "SM_getValue", (e, p) => e.Values().TryGetValue(p[0].asString(), out JSON value) ? new JSON(value) : throw new InvalidOperationException("No value for feature " + p[0].asString()) },
            { "SM_resetState", (e, p) => { e.Values().Clear(); return new JSON(true); } },
            { "SM_getInitialState", (e, p) => Transition(e.Values()) },
            { "SM_getInitialStateForPlugin", (e, p) => Transition(e.Values()) },
            { "SM_getAll", (e, p) => Transition(e.Values()) },
            { "SM_getFeatures", (e, p) => Transition(e.Values()) },
            { "SM_loadRules", (e, p) => Keep(e, "SM_rules", new JSON(p)) },
            { "SM_reload", (e, p) => new JSON(true) },
            { "SM_createDatabase", (e, p) => Keep(e, "SM_database", new JSON(p)) },
            { "SM_getEnabled", (e, p) => new JSON(true) },
            { "SM_getFeaturesByPlugin", (e, p) => new JSON(json_t.Array) },
            { "SM_getFeaturesByAnnotation", (e, p) => new JSON(json_t.Array) },
            { "SM_getFeatureOptions", (e, p) => e.Values().TryGetValue(p[0].asString(), out JSON value) ? new JSON(new Dictionary<string, bool> { { value.asString(), true } }) : new JSON(json_t.Object) },

            // App configuration: the mode file named by its URL.
            { "appconf_urlExists", (e, p) => new JSON(File.Exists(LocalPath(p[0]))) },
            { "appconf_readURI", (e, p) => new JSON(File.ReadAllText(LocalPath(p[0]))) },
            { "appconf_writeURI", (e, p) => WriteFile(p[0], p[1]) },

            // Files and settings of this machine.
            { "util.isFileExists", (e, p) => new JSON(File.Exists(LocalPath(p[0]))) },
            { "util.readFile", (e, p) => new JSON(File.ReadAllText(LocalPath(p[0]))) },
            { "util.writeFile", (e, p) => WriteFile(p[0], p[1]) },
            { "util.getSetting", (e, p) => new JSON(Environment.GetEnvironmentVariable("DO_NOT_TRACK") != "1") },
            { "WIDGET.getOS", (e, p) => new JSON(Environment.OSVersion.ToString()) },
            { "WIDGET.getLocale", (e, p) => new JSON(CultureInfo.CurrentUICulture.Name) },
            { "WIDGET.getGeoLocale", (e, p) => new JSON(RegionInfo.CurrentRegion.Name) },
            { "WIDGET.getDomainName", (e, p) => new JSON(Environment.UserDomainName) },
            { "WIDGET.getAppDataPath", (e, p) => new JSON(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) },
            { "WIDGET.getWC3IPAddress", (e, p) => new JSON(LocalAddress()) },
            { "WIDGET.createFolder", (e, p) => new JSON(Directory.CreateDirectory(LocalPath(p[0])).Exists) },
            { "H168_GetLocalIp", (e, p) => new JSON(LocalAddress()) },

            // Session set-up of the printer services: the printer's files live in its folder under
            // the program's data folder, and a file written by a relative path is kept there under
            // its name.
            { "key", (e, p) => new JSON(e.Printer()) },
            { "server2Str", (e, p) => Settings().asObject().TryGetValue(p[0].asString(), out JSON value) ? value : p[1] },
            { "getCheckFilePath", (e, p) => new JSON(File.Exists(DataPath(p[0].asString(), p[1].asString())) ? File.ReadAllText(DataPath(p[0].asString(), p[1].asString())) : "") },
            { "writeFile", (e, p) => WriteFile(new JSON(Path.IsPathRooted(p[0].asString()) ? p[0].asString() : DataPath(e.Printer(), Path.GetFileName(p[0].asString()))), p[1], p[2].asString() == "true") },
            { "registerApp", (e, p) => new JSON(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p[0].asString()))) },
            { "getorderdata", (e, p) => OrderData(p[0].asString()) },
            { "getorderdataSafe", (e, p) => OrderData(p[0].asString()) },
            { "gettmdata", (e, p) => new JSON(PrintSchema("PrintTicket", "ParameterInit", p[1]).ToString()) },
            { "dgetdata", (e, p) => new JSON(PrintSchema("PrintCapabilities", "ParameterDef", OrderData(p[0].asString())).ToString()) },

            // Print ticket.
            { "JSON.getPrintTicketAsString", (e, p) => TicketJson(p[0].asString()) },
            { "JSON.parse", (e, p) => JSON.parse(Decode64(p[0].asString())) },
            { "encodeBase64", (e, p) => new JSON(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(p[0].getType() == json_t.String ? p[0].asString() : p[0].stringify(false)))) },
            { "Event.fireEvent", (e, p) => Keep(e, "device|" + p[1].asObject()["deviceID"].asString(), new JSON(true)) },
            { "Device.isAddedDevice", (e, p) => new JSON(e.Kept("device|" + p[0].asString()) != null) },
            { "Device.getDeviceConfig", (e, p) => Copy(p[0]) },
            { "Device.getConfigFromExtra", (e, p) => JSON.parse(p[0].asString()) },

            // Spooler: ports, forms and printer data that were added or set here.
            { "isValidIPv4Address", (e, p) => new JSON(IsAddress(p[0].asString(), AddressFamily.InterNetwork)) },
            { "isValidIPv6Address", (e, p) => new JSON(IsAddress(p[0].asString(), AddressFamily.InterNetworkV6)) },
            { "AddPort", (e, p) => new JSON(Keep(e, "port|" + p[0].asObject()["name"].asString(), p[0]).asBool() ? "true" : "false") },
            { "SetPrinterPort", (e, p) => { Keep(e, "port|" + p[1].asString(), new JSON(json_t.Object)); return Keep(e, "printerport|" + p[0].asString(), p[1]); } },
            { "getPrinterPortName", (e, p) => e.Kept("printerport|" + p[0].asString()) ?? new JSON("") },
            { "EnumPorts", (e, p) => new JSON(e.Kept("port|", item => new JSON(item.Key.Substring(5)))) },
            { "GetPortInfo", (e, p) => PortInfo(p[0].asString()) },
            { "getPortInfoEx", (e, p) => PortInfo(p[0].asString()) },
            { "getPortNumber", (e, p) => PortInfo(p[0].asString()).asObject()["Address"] },
            { "addPaperSize", (e, p) => Keep(e, "form|" + p[3].asString() + "|" + p[0].asString(), new JSON(new Dictionary<string, string> { { "name", p[0].asString() }, { "width", p[1].asString() }, { "height", p[2].asString() } })) },
            { "deletePaperSize", (e, p) => e.Forget("form|" + p[1].asString() + "|" + p[0].asString()) },
            { "EnumForms", (e, p) => new JSON(e.Kept("form|" + p[1].asString() + "|", item => Copy(item.Value))) },
            { "canManagePrinter", (e, p) => new JSON(Environment.UserName == "root") },
            { "DocumentProperties", (e, p) => new JSON(true) }, // the driver's dialog: no window here
            { "openedFromCPanel", (e, p) => new JSON(false) }, // the host opens its own sessions
            { "getUPBProp", (e, p) => UserProperty(p[0].asString(), p[1].asString()) },
            { "getPrinterWSDIPAddress", (e, p) => e.Kept("port|", item => string.Equals(item.Key.Substring(5), p[0].asString(), StringComparison.OrdinalIgnoreCase) ? item.Value : null).Where(port => port != null && port.getType() == json_t.Object && port.asObject().ContainsKey("Address")).Select(port => port.asObject()["Address"]).FirstOrDefault() ?? new JSON("") },
            { "needsAdmin", (e, p) => new JSON(Environment.UserName != "root") },
            { "getPrinterData", (e, p) => e.PrinterData(p[0].asString(), p[1].asString(), p[2]) },
            { "Appp_ConfO", (e, p) => e.Kept("conf|" + p[0].asString()) ?? new JSON(p[1].asString() == "array" ? json_t.Array : json_t.Object) },
            { "Appp_WconfO", (e, p) => new JSON(Keep(e, "conf|" + p[0].asString(), JSON.parse(p[1].asString())).asBool() ? "true" : "false") },
            { "system_language", (e, p) => new JSON(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName))) },

            // SNMP: the module's messages and its TCP transport reach the device stand-in.
            { "Net::TCP::IPv4check", (e, p) => new JSON(IsAddress(p[0].asString(), AddressFamily.InterNetwork)) },
            { "Net::TCP::IPv6check", (e, p) => new JSON(IsAddress(p[0].asString(), AddressFamily.InterNetworkV6)) },
            { "Net::TCP::ipv4", (e, p) => SnmpDevice.Open(p[0].asString()) },
            { "snmpversion", (e, p) => e.Stored("cv_|snmpver", new JSON(1)) },
            { "snmp_getRequestMsg", (e, p) => e.SnmpRequest("get", p[0].asString(), null) },
            { "snmp_getNextRequestMsg", (e, p) => e.SnmpRequest("getnext", p[0].asString(), null) },
            { "snmp_setStringRequestMsg", (e, p) => e.SnmpRequest("set", p[0].asString(), p[1].asString()) },
            { "snmp3_getFirstRequestMsg", (e, p) => e.SnmpRequest("discover", "0", null) },
            { "snmp3_processFirstResponseMsg", (e, p) => Keep(e, "snmp3_engine", SnmpDevice.Read(p[0], "value")) },
            { "snmp_processResponseMsg", (e, p) => SnmpDevice.Read(p[0], "value") },
            { "snmp_getValueStr", (e, p) => SnmpDevice.Read(p[0], "value") },
            { "snmp_getValueInt", (e, p) => new JSON(int.Parse(SnmpDevice.Read(p[0], "value").asString(), CultureInfo.InvariantCulture)) },
            { "snmp_getValueBytes", (e, p) => new JSON(System.Text.Encoding.UTF8.GetBytes(SnmpDevice.Read(p[0], "value").asString())) },
            { "snmp_getNextOIDStr", (e, p) => SnmpDevice.Read(p[0], "oid") },
            { "snmp_endReach", (e, p) => SnmpDevice.Read(p[0], "end") },
            { "cv_localDiscovery", (e, p) => SnmpDevice.Devices() },

            // mDNS: a datagram decoded with the DNS package; a device's status goes to the log.
            { "Decode", (e, p) => DecodeDns(p[0].asBytes()) },
            { "OnStatus", (e, p) => Log(new JSON(p).stringify(false), p[0].asString()) },

            // Property resolvers.
            { "jbus.printerServices.getPrinters", (e, p) => e.Printers() },
            { "Value.Update", (e, p) => Copy(p[0]) },
        };

        private static readonly Dictionary<string, string> s_printers = new Dictionary<string, string>();

        private readonly string m_session;

        private readonly string m_target;

        public JBusBridgeCPP(string a_session)
            : this("", a_session)
        {
        }

        public JBusBridgeCPP(string a_target, string a_session)
        {
            m_target = a_target;
            m_session = a_session ?? "";
        }

        /// <summary>
        /// The native host opens its session for one printer: "key" answers that printer.
        /// </summary>
        public static void OpenSession(string a_nativeSession, string a_printer)
        {
            lock (s_printers)
            {
                s_printers[a_nativeSession] = a_printer;
            }
        }

        /// <summary>
        /// The engine sends nothing on its own, so the link needs no state here.
        /// </summary>
        public bool initProxies(string a_nativeSession, string a_managedSession)
        {
            return true;
        }

        public bool connect(string a_session)
        {
            return true;
        }

        public JSON JCall(string a_command, List<JSON> a_params)
        {
            string lower = a_command.ToLowerInvariant();
            if (lower.StartsWith("shark.") || lower.Contains("licen") || lower.Contains("trial"))
            {
                throw new InvalidOperationException("The engine refuses " + a_command);
            }

            Func<JBusBridgeCPP, List<JSON>, JSON> command;
            if (s_commands.TryGetValue(a_command, out command))
            {
                return command(this, a_params);
            }

            JSON answer = SnmpDevice.Connection(a_command, a_params);
            if (answer != null)
            {
                return answer;
            }

            if (a_command == "clear")
            {
                lock (s_stores)
                {
                    s_stores.Remove(m_target + "|" + m_session);
                }

                return new JSON(true);
            }

            string name = a_command.Substring(Math.Max(a_command.LastIndexOf('.'), a_command.LastIndexOf(':')) + 1);
            Match verb = s_verb.Match(name);
            if (verb.Success)
            {
                string family = a_command.Substring(0, a_command.Length - name.Length) + verb.Groups["family"].Value + "|" + verb.Groups["noun"].Value.TrimEnd('s', 'S').ToLowerInvariant();
                return Store(family, verb.Groups["verb"].Value.ToLowerInvariant(), a_command, a_params);
            }

            return Unserved(a_command);
        }

        private Dictionary<string, JSON> Module()
        {
            lock (s_stores)
            {
                Dictionary<string, JSON> store;
                if (!s_stores.TryGetValue(m_target + "|" + m_session, out store))
                {
                    store = new Dictionary<string, JSON>();
                    s_stores.Add(m_target + "|" + m_session, store);
                }

                return store;
            }
        }

        private JSON Store(string a_family, string a_verb, string a_command, List<JSON> a_params)
        {
            Dictionary<string, JSON> store = Module();
            lock (store)
            {
                if (a_verb == "set")
                {
                    if (a_params.Count == 1 && a_params[0].getType() == json_t.Object)
                    {
                        foreach (KeyValuePair<string, JSON> item in a_params[0].asObject())
                        {
                            store[Key(a_family, new[] { new JSON(item.Key) })] = Copy(item.Value);
                        }
                    }
                    else if (a_params.Count > 0)
                    {
                        store[Key(a_family, a_params.Take(a_params.Count - 1))] = Copy(a_params[a_params.Count - 1]);
                    }

                    return new JSON(true);
                }

                JSON value;
                bool found = store.TryGetValue(Key(a_family, a_params), out value);
                if (a_verb == "exists")
                {
                    return new JSON(found);
                }

                if (found)
                {
                    return Copy(value);
                }
            }

            return Unserved(a_command);
        }

        private JSON Stored(string a_family, JSON a_default)
        {
            return Kept(Key(a_family, new JSON[0])) ?? a_default;
        }

        /// <summary>
        /// A request in the SNMP version and with the community name that were set.
        /// </summary>
        private JSON SnmpRequest(string a_operation, string a_oid, string a_value)
        {
            return SnmpDevice.Request(a_operation, a_oid, a_value, Stored("cv_|snmpver", new JSON(1)), Stored("cv_|communityname", new JSON("")));
        }

        private static string Key(string a_family, IEnumerable<JSON> a_params)
        {
            return a_family + "(" + string.Join(",", a_params.Select(p => p.stringify(false))) + ")";
        }

        /// <summary>
        /// A deep copy: what the engine keeps is its own, whatever the caller does later with
        /// what it handed in or got back.
        /// </summary>
        private static JSON Copy(JSON a_value)
        {
            switch (a_value.getType())
            {
                case json_t.Array:
                    return new JSON(a_value.asArray().Select(Copy).ToList());
                case json_t.Object:
                    return new JSON(a_value.asObject().ToDictionary(item => item.Key, item => Copy(item.Value)));
                default:
                    return new JSON(a_value);
            }
        }

        private static JSON Keep(JBusBridgeCPP a_engine, string a_key, JSON a_value)
        {
            Dictionary<string, JSON> store = a_engine.Module();
            lock (store)
            {
                store[a_key] = Copy(a_value);
            }

            return new JSON(true);
        }

        /// <summary>
        /// A copy of what Keep stored under a_key, null when nothing is.
        /// </summary>
        private JSON Kept(string a_key)
        {
            Dictionary<string, JSON> store = Module();
            lock (store)
            {
                JSON value;
                return store.TryGetValue(a_key, out value) ? Copy(value) : null;
            }
        }

        /// <summary>
        /// What Keep stored under the keys that begin with a_prefix, each as a_select makes it.
        /// </summary>
        private List<JSON> Kept(string a_prefix, Func<KeyValuePair<string, JSON>, JSON> a_select)
        {
            Dictionary<string, JSON> store = Module();
            lock (store)
            {
                return store.Where(item => item.Key.StartsWith(a_prefix, StringComparison.Ordinal)).Select(a_select).ToList();
            }
        }

        private JSON Forget(string a_key)
        {
            Dictionary<string, JSON> store = Module();
            lock (store)
            {
                return new JSON(store.Remove(a_key));
            }
        }

        private static JSON Log(string a_text, string a_category)
        {
            FWLogger.Logger.Info(a_text, a_category);
            return new JSON(true);
        }

        private Dictionary<string, JSON> Values()
        {
            Dictionary<string, JSON> store = Module();
            lock (store)
            {
                JSON values;
                if (!store.TryGetValue("SM_values", out values))
                {
                    values = new JSON(json_t.Object);
                    store.Add("SM_values", values);
                }

                return (Dictionary<string, JSON>)values.asObject();
            }
        }

        /// <summary>
        /// SM_setValues takes an object of feature values, or a feature and its value; the
        /// transition names the values given.
        /// </summary>
        private static JSON SetValues(JBusBridgeCPP a_engine, List<JSON> a_params)
        {
            Dictionary<string, JSON> given = a_params.Count == 2
                ? new Dictionary<string, JSON> { { a_params[0].asString(), a_params[1] } }
                : a_params[0].asObject().ToDictionary(item => item.Key, item => item.Value);
            Dictionary<string, JSON> values = a_engine.Values();
            lock (values)
            {
                foreach (KeyValuePair<string, JSON> item in given)
                {
                    values[item.Key] = Copy(item.Value);
                }
            }

            return Transition(given);
        }

        private static JSON Transition(Dictionary<string, JSON> a_values)
        {
            JSON result = new JSON(json_t.Object);
            lock (a_values)
            {
                result.asObject()["features"] = new JSON(a_values.ToDictionary(item => item.Key, item => Copy(item.Value)));
            }

            result.asObject()["options"] = new JSON(json_t.Object);
            return result;
        }

        /// <summary>
        /// The part of a_value that the JSONPath a_filter selects: one match as it is, several as
        /// an array.
        /// </summary>
        private static JSON Filter(JSON a_value, string a_filter)
        {
            // A resource read as bytes (a file) is filtered as the JSON text it holds.
            string text = a_value.getType() == json_t.Binary ? System.Text.Encoding.UTF8.GetString(a_value.asBytes()) : a_value.stringify(false);
            List<Newtonsoft.Json.Linq.JToken> found = Newtonsoft.Json.Linq.JToken.Parse(text).SelectTokens(a_filter, true).ToList();
            Newtonsoft.Json.Linq.JToken selected = found.Count == 1 ? found[0] : new Newtonsoft.Json.Linq.JArray(found);
            return JSON.parse(selected.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// The tips configuration: a URL is fetched (its JSON, else its text); a module name gives
        /// the server host set under that name in the settings.
        /// </summary>
        private static JSON TipsConfig(string a_name)
        {
            if (!a_name.Contains("://"))
            {
                JSON host;
                return Settings().asObject().TryGetValue(a_name, out host) ? host : throw new InvalidOperationException("No server set for " + a_name);
            }

            using (WebClient client = new WebClient())
            {
                string text = client.DownloadString(a_name);
                try
                {
                    return JSON.parse(text);
                }
                catch (Exception)
                {
                    return new JSON(text);
                }
            }
        }

        /// <summary>
        /// The engine's settings: server.json in the program's data folder (%ProgramData%).
        /// </summary>
        private static JSON Settings()
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "server.json");
            return File.Exists(file) ? JSON.parse(File.ReadAllText(file)) : new JSON(json_t.Object);
        }

        /// <summary>
        /// A property database: "*" reads the whole of what /pb/set.v1 wrote (an empty object at
        /// first); ("string", "product") reads the product's version.
        /// </summary>
        private JSON PbGet(string a_db, string a_key)
        {
            if (a_db == "string" && a_key == "product")
            {
                return new JSON(typeof(JBusBridgeCPP).Assembly.GetName().Version.ToString());
            }

            Dictionary<string, JSON> store = Module();
            lock (store)
            {
                JSON db;
                if (!store.TryGetValue("/pb/" + a_db, out db))
                {
                    db = new JSON(json_t.Object);
                }

                return Copy(a_key == "*" ? db : db.asObject()[a_key]);
            }
        }

        private string Printer()
        {
            lock (s_printers)
            {
                string printer;
                return s_printers.TryGetValue(m_session, out printer) ? printer : throw new InvalidOperationException("No printer opened for " + m_session);
            }
        }

        /// <summary>
        /// The printers that the device enumeration lists, and the printer of the session.
        /// </summary>
        private JSON Printers()
        {
            Dictionary<string, string> printers = new Dictionary<string, string>();
            Windows.Devices.Enumeration.DeviceInformationCollection devices = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync("").Result;
            for (int i = 0; i < devices.Count; i++)
            {
                printers[(string)devices[i].Properties["System.ItemNameDisplay"]] = devices[i].Properties["System.Devices.ContainerId"].ToString();
            }

            lock (s_printers)
            {
                string printer;
                if (s_printers.TryGetValue(m_session, out printer) && !printers.ContainsKey(printer))
                {
                    printers.Add(printer, printer);
                }
            }

            return new JSON(printers.Select(item => new JSON(new Dictionary<string, string> { { "name", item.Key }, { "id", item.Value } })).ToList());
        }

        /// <summary>
        /// A member of the printer data that SetPrinterData stored for the printer, else a_default.
        /// </summary>
        private JSON PrinterData(string a_printer, string a_key, JSON a_default)
        {
            Dictionary<string, JSON> store = Module();
            JSON data, value;
            lock (store)
            {
                if (!store.TryGetValue(Key("|printerdata", new[] { new JSON(a_printer) }), out data))
                {
                    return a_default;
                }
            }

            data = data.getType() == json_t.String ? JSON.parse(data.asString()) : data;
            return data.getType() == json_t.Object && data.asObject().TryGetValue(a_key, out value) ? Copy(value) : a_default;
        }

        /// <summary>
        /// The value under a_key in the printer's user property bag, null when there is none.
        /// </summary>
        private static JSON UserProperty(string a_printer, string a_key)
        {
            try
            {
                return new JSON(new Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs(a_printer).UserProperties.GetString(a_key));
            }
            catch (KeyNotFoundException)
            {
                return new JSON();
            }
        }

        private static string DataPath(params string[] a_parts)
        {
            return Path.Combine(new[] { Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }.Concat(a_parts).ToArray());
        }

        /// <summary>
        /// The printer's order data: order.json in its folder, an empty object when there is none.
        /// </summary>
        private static JSON OrderData(string a_printer)
        {
            string file = DataPath(a_printer, "order.json");
            return File.Exists(file) ? JSON.parse(File.ReadAllText(file)) : new JSON(json_t.Object);
        }

        private static readonly System.Xml.Linq.XNamespace s_psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";

        /// <summary>
        /// A print schema document with one a_element per entry of a_values (its name, and its
        /// value where the element takes one).
        /// </summary>
        private static System.Xml.Linq.XElement PrintSchema(string a_root, string a_element, JSON a_values)
        {
            return new System.Xml.Linq.XElement(s_psf + a_root, new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "psf", s_psf), new System.Xml.Linq.XAttribute("version", "1"),
                a_values.asObject().Select(item => new System.Xml.Linq.XElement(s_psf + a_element, new System.Xml.Linq.XAttribute("name", item.Key),
                    a_element == "ParameterInit" ? new System.Xml.Linq.XElement(s_psf + "Value", item.Value.getType() == json_t.String ? item.Value.asString() : item.Value.stringify(false)) : null)));
        }

        /// <summary>
        /// The ticket as JSON: each feature's selected option and each parameter's value, by name.
        /// </summary>
        private static JSON TicketJson(string a_xml)
        {
            System.Xml.Linq.XElement ticket = System.Xml.Linq.XElement.Parse(a_xml);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (System.Xml.Linq.XElement feature in ticket.Descendants(s_psf + "Feature"))
            {
                System.Xml.Linq.XElement option = feature.Element(s_psf + "Option");
                values[(string)feature.Attribute("name")] = option == null ? "" : (string)option.Attribute("name") ?? "";
            }

            foreach (System.Xml.Linq.XElement parameter in ticket.Descendants(s_psf + "ParameterInit"))
            {
                values[(string)parameter.Attribute("name")] = (string)parameter.Element(s_psf + "Value") ?? "";
            }

            return new JSON(values);
        }

        /// <summary>
        /// Base64 text decoded as UTF-8; any other text as it is.
        /// </summary>
        private static string Decode64(string a_text)
        {
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(a_text));
            }
            catch (FormatException)
            {
                return a_text;
            }
        }

        private static bool IsAddress(string a_text, AddressFamily a_family)
        {
            IPAddress address;
            return IPAddress.TryParse(a_text, out address) && address.AddressFamily == a_family && (a_family != AddressFamily.InterNetwork || a_text.Split('.').Length == 4);
        }

        /// <summary>
        /// The address and port read off a port's name: "IP_10.0.0.7", "10.0.0.7:9100",
        /// "http://host:631/ipp".
        /// </summary>
        private static JSON PortInfo(string a_port)
        {
            string address = a_port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? a_port.Substring(3) : a_port;
            string port = "";
            Uri uri;
            if (a_port.Contains("://") && Uri.TryCreate(a_port, UriKind.Absolute, out uri))
            {
                address = uri.Host.Trim('[', ']');
                port = uri.Port.ToString();
            }
            else if (!IsAddress(address, AddressFamily.InterNetworkV6) && address.LastIndexOf(':') > 0)
            {
                port = address.Substring(address.LastIndexOf(':') + 1);
                address = address.Substring(0, address.LastIndexOf(':'));
            }

            return new JSON(new Dictionary<string, string> { { "Address", address }, { "Port", port } });
        }

        /// <summary>
        /// A DNS message as mDNS reads it: "Host", the address of its first A or AAAA record, and
        /// "Answers", each with its "Type", "TypeName" (the record's name) and "Name" (a pointer's
        /// target, else the record's name).
        /// </summary>
        private static JSON DecodeDns(byte[] a_datagram)
        {
            JSON result = new JSON(json_t.Object);
            if (!DNS.Protocol.Header.FromArray(a_datagram).Response)
            {
                // A query (such as the browser's own, heard back from the group) answers nothing.
                result.asObject()["Answers"] = new JSON(json_t.Array);
                return result;
            }

            DNS.Protocol.Response message = DNS.Protocol.Response.FromArray(a_datagram);
            DNS.Protocol.ResourceRecords.IPAddressResourceRecord host = message.AnswerRecords.Concat(message.AdditionalRecords).OfType<DNS.Protocol.ResourceRecords.IPAddressResourceRecord>().FirstOrDefault();
            if (host != null)
            {
                result.asObject()["Host"] = new JSON(host.IPAddress.ToString());
            }

            result.asObject()["Answers"] = new JSON(message.AnswerRecords.Select(record => new JSON(new Dictionary<string, string>
            {
                { "Type", record.Type.ToString() },
                { "TypeName", record.Name.ToString() },
                { "Name", record is DNS.Protocol.ResourceRecords.PointerResourceRecord ? ((DNS.Protocol.ResourceRecords.PointerResourceRecord)record).PointerDomainName.ToString() : record.Name.ToString() },
            })).ToList());
            return result;
        }

        private static string LocalPath(JSON a_uri)
        {
            Uri uri;
            return Uri.TryCreate(a_uri.asString(), UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : a_uri.asString();
        }

        private static JSON WriteFile(JSON a_uri, JSON a_data, bool a_append = false)
        {
            string path = LocalPath(a_uri);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string text = a_data.getType() == json_t.String ? a_data.asString() : a_data.stringify(false);
            if (a_append)
            {
                File.AppendAllText(path, text);
            }
            else
            {
                File.WriteAllText(path, text);
            }

            return new JSON(true);
        }

        /// <summary>
        /// This machine's first IPv4 address, else the loopback address.
        /// </summary>
        private static string LocalAddress()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            return (address ?? IPAddress.Loopback).ToString();
        }

        private JSON Unserved(string a_command)
        {
            throw new JsonRpcException((int)error_response.METHOD_NOT_FOUND, "The engine does not serve " + a_command + (m_target.Length > 0 ? " in " + m_target : ""));
        }
    }
}
