using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using JBusType;

namespace RenneRa
{
    /// <summary>
    /// The JSON-RPC session: one per session id ("" is the default session). It holds the methods
    /// that the session's services registered and calls them by name. A name is routed as
    /// "ns::method", split at the last "::" (a namespace may hold "::" itself); a dotted
    /// "ns.method" the same way at the last "." ("ns.Class.method" reaches a service of that
    /// class); a bare name goes to the first namespace that has a method of that name.
    /// </summary>
    public sealed class Handler
    {
        private sealed class Method
        {
            public JsonRpcService Service;

            public MethodInfo Info;
        }

        private static readonly Dictionary<string, Handler> s_sessions = new Dictionary<string, Handler>();

        private readonly Dictionary<string, Dictionary<string, List<Method>>> m_namespaces = new Dictionary<string, Dictionary<string, List<Method>>>();

        private readonly Dictionary<string, JsonRpcService> m_prototypes = new Dictionary<string, JsonRpcService>();

        private Handler(string a_sessionId)
        {
            SessionId = a_sessionId;
        }

        public string SessionId { get; private set; }

        /// <summary>
        /// Consulted by JsonRpcProcessor for each incoming request; null lets every request through.
        /// </summary>
        public PreProcessHandler PreProcess { get; set; }

        /// <summary>
        /// The native session that JBusBridge.initProxies linked to this session: a name that no
        /// service here holds is sent to it.
        /// </summary>
        public JBusCore.JBusBridge Engine { get; set; }

        public static Handler GetSessionHandler(string a_sessionId)
        {
            lock (s_sessions)
            {
                Handler handler;
                if (!s_sessions.TryGetValue(a_sessionId ?? "", out handler))
                {
                    handler = new Handler(a_sessionId ?? "");
                    s_sessions.Add(handler.SessionId, handler);
                }

                return handler;
            }
        }

        internal void Register(string a_ns, JsonRpcService a_service)
        {
            lock (m_namespaces)
            {
                Dictionary<string, List<Method>> methods;
                if (!m_namespaces.TryGetValue(a_ns, out methods))
                {
                    methods = new Dictionary<string, List<Method>>();
                    m_namespaces.Add(a_ns, methods);
                }

                foreach (MethodInfo info in a_service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!Attribute.IsDefined(info, typeof(JsonRpcMethodAttribute), true))
                    {
                        continue;
                    }

                    List<Method> overloads;
                    if (!methods.TryGetValue(info.Name, out overloads))
                    {
                        overloads = new List<Method>();
                        methods.Add(info.Name, overloads);
                    }

                    overloads.Add(new Method { Service = a_service, Info = info });
                }
            }
        }

        internal void AddPrototype(string a_ns, JsonRpcService a_service)
        {
            lock (m_namespaces)
            {
                m_prototypes[a_ns] = a_service;
            }
        }

        /// <summary>
        /// Has the prototype registered under a_ns make a new instance under a fresh namespace,
        /// which it returns.
        /// </summary>
        public string CreateInstanceOf(string a_ns, params object[] a_params)
        {
            JsonRpcService prototype;
            lock (m_namespaces)
            {
                if (!m_prototypes.TryGetValue(a_ns, out prototype))
                {
                    throw new JsonRpcException((int)error_response.INTERNAL, "No prototype " + a_ns);
                }
            }

            string newNs = a_ns + "_" + Guid.NewGuid().ToString("N");
            prototype.CreateInstanceOf(newNs, a_params);
            return newNs;
        }

        public bool RemoveInstance(string a_ns)
        {
            lock (m_namespaces)
            {
                bool removed = m_prototypes.Remove(a_ns);
                return m_namespaces.Remove(a_ns) || removed;
            }
        }

        public json JCall(string a_method, params object[] a_params)
        {
            List<JSON> list = new List<JSON>();
            foreach (object item in a_params ?? new object[0])
            {
                list.Add(ToJSON(item));
            }

            return new json(Invoke(a_method, new JSON(list)));
        }

        public Task<json> JCallAsync(string a_method, params object[] a_params)
        {
            return Task.Run(() => JCall(a_method, a_params));
        }

        /// <summary>
        /// Calls the method with a JSON-RPC params value (an Array, an Object of named values, or
        /// Null for none). A method's own exception is passed on as it is.
        /// </summary>
        internal JSON Invoke(string a_method, JSON a_params)
        {
            List<Method> overloads = Lookup(a_method);
            if (overloads == null && Engine != null)
            {
                try
                {
                    json_t type = a_params == null ? json_t.Null : a_params.getType();
                    return Engine.JCall(a_method, type == json_t.Array ? a_params.asArray().ToList() : type == json_t.Null ? new List<JSON>() : new List<JSON> { a_params });
                }
                catch (JsonRpcException e) when (e.code == (int)error_response.METHOD_NOT_FOUND)
                {
                }
            }

            if (overloads == null)
            {
                throw new JsonRpcException((int)error_response.METHOD_NOT_FOUND, "Method not found: " + a_method);
            }

            foreach (Method method in overloads)
            {
                object[] args;
                if (!Bind(method.Info.GetParameters(), a_params, out args))
                {
                    continue;
                }

                try
                {
                    return ToJSON(method.Info.Invoke(method.Service, args));
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }

            throw new JsonRpcException((int)error_response.INVALID_PARAMS, "Invalid params for " + a_method);
        }

        private List<Method> Lookup(string a_method)
        {
            int sep = a_method.LastIndexOf("::", StringComparison.Ordinal);
            int sepLength = 2;
            if (sep < 0)
            {
                sep = a_method.LastIndexOf('.');
                sepLength = 1;
            }

            string name = a_method.Substring(sep + sepLength);
            string prefix = sep < 0 ? null : a_method.Substring(0, sep);
            List<Method> overloads = null;
            lock (m_namespaces)
            {
                Dictionary<string, List<Method>> methods;
                if (prefix != null && m_namespaces.TryGetValue(prefix, out methods))
                {
                    methods.TryGetValue(name, out overloads);
                }
                else if (prefix == null || sepLength == 1)
                {
                    // "ns.Class.method": the class name stands for the unregistered namespace.
                    string className = prefix == null ? null : prefix.Substring(prefix.LastIndexOf('.') + 1);
                    foreach (Dictionary<string, List<Method>> other in m_namespaces.Values)
                    {
                        List<Method> found;
                        if (other.TryGetValue(name, out found) && (className == null || found[0].Service.GetType().Name == className))
                        {
                            overloads = found;
                            break;
                        }
                    }
                }
            }

            return overloads;
        }

        private static bool Bind(ParameterInfo[] a_parameters, JSON a_params, out object[] a_args)
        {
            a_args = new object[a_parameters.Length];
            json_t type = a_params == null ? json_t.Null : a_params.getType();
            IList<JSON> positional = type == json_t.Binary
                ? a_params.asBytes().Select(b => new JSON((int)b)).ToList()
                : type == json_t.Null ? new List<JSON>() : a_params.asArray();
            IDictionary<string, JSON> named = a_params == null ? null : a_params.asObject();
            if ((positional == null && named == null) || (positional != null && positional.Count > a_parameters.Length))
            {
                return false;
            }

            for (int i = 0; i < a_parameters.Length; i++)
            {
                JSON value = null;
                if (positional != null ? i < positional.Count : named.TryGetValue(a_parameters[i].Name, out value))
                {
                    value = positional != null ? positional[i] : value;
                    if (!Convert(value, a_parameters[i].ParameterType, out a_args[i]))
                    {
                        return false;
                    }
                }
                else if (a_parameters[i].IsOptional)
                {
                    a_args[i] = a_parameters[i].DefaultValue;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Convert(JSON a_value, Type a_type, out object a_result)
        {
            object payload = new json(a_value).asObject();
            json_t type = a_value.getType();
            if (a_type == typeof(json) || a_type == typeof(JSON))
            {
                a_result = a_type == typeof(json) ? (object)new json(a_value) : a_value;
            }
            else if (payload != null ? a_type.IsInstanceOfType(payload) : !a_type.IsValueType)
            {
                a_result = payload;
            }
            else if ((type == json_t.Number || type == json_t.NumberFloat) && a_type.IsPrimitive && a_type != typeof(bool))
            {
                a_result = System.Convert.ChangeType(payload, a_type, CultureInfo.InvariantCulture);
            }
            else
            {
                a_result = null;
                return false;
            }

            return true;
        }

        internal static JSON ToJSON(object a_value)
        {
            json value = a_value as json;
            if (value is object)
            {
                return value.asJSON();
            }

            return a_value as JSON ?? new JSON(a_value);
        }
    }
}
