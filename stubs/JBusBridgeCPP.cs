// Stand-in for the native engine behind JBusCore.JBusBridge. It runs no native module: per native
// session it keeps what the managed side hands it and answers from that. A "set" command stores
// its last parameter (or each entry of an object parameter) under the other parameters, and the
// matching "get" and "exists" commands read it back ("SetPrinterData"/"GetPrinterData",
// "SM_setValues"/"SM_getValue"), and "clear" drops what a module holds. "checkextension" tells
// whether that file is installed beside the program, and "logger" writes its parameters to the
// log. The engine starts no call of its own, so the managed session that initProxies names (whose
// way in is JBusProxy.JBusBridgeProxy) is never called. Any other command fails with an error that
// names it. Licence and trial commands are never served.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JBusType;

namespace JBusCore
{
    public class JBusBridgeCPP
    {
        private static readonly Dictionary<string, Dictionary<string, JSON>> s_stores = new Dictionary<string, Dictionary<string, JSON>>();

        private static readonly Regex s_verb = new Regex(@"^(?<family>.*?)(?<verb>set|get|exists)(?<noun>[A-Z_]\w*)?$", RegexOptions.IgnoreCase);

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

            // The engine's own registration call (AppConfig.init: "addObject").
            if (a_command == "sys_call")
            {
                return new JSON(true);
            }

            if (a_command == "clear")
            {
                lock (s_stores)
                {
                    s_stores.Remove(m_target + "|" + m_session);
                }

                return new JSON(true);
            }

            if (a_command == "checkextension")
            {
                return new JSON(System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, a_params[0].asString())));
            }

            if (a_command == "logger")
            {
                FWLogger.Logger.Info(new JSON(a_params).stringify(false), m_target);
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

        private JSON Store(string a_family, string a_verb, string a_command, List<JSON> a_params)
        {
            lock (s_stores)
            {
                Dictionary<string, JSON> store;
                if (!s_stores.TryGetValue(m_target + "|" + m_session, out store))
                {
                    store = new Dictionary<string, JSON>();
                    s_stores.Add(m_target + "|" + m_session, store);
                }

                if (a_verb == "set")
                {
                    if (a_params.Count == 1 && a_params[0].getType() == json_t.Object)
                    {
                        foreach (KeyValuePair<string, JSON> item in a_params[0].asObject())
                        {
                            store[Key(a_family, new[] { new JSON(item.Key) })] = item.Value;
                        }
                    }
                    else if (a_params.Count > 0)
                    {
                        store[Key(a_family, a_params.Take(a_params.Count - 1))] = a_params[a_params.Count - 1];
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
                    return value;
                }
            }

            return Unserved(a_command);
        }

        private static string Key(string a_family, IEnumerable<JSON> a_params)
        {
            return a_family + "(" + string.Join(",", a_params.Select(p => p.stringify(false))) + ")";
        }

        private JSON Unserved(string a_command)
        {
            throw new InvalidOperationException("The engine does not serve " + a_command + (m_target.Length > 0 ? " in " + m_target : ""));
        }
    }
}
