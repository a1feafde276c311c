using System.Collections.Generic;
using JBusCore;
using JBusType;

namespace RenneRa
{
    /// <summary>
    /// Lets JSON-RPC clients call the native engine through the window's bridge.
    /// </summary>
    public class ManagedToNativeBridge : JsonRpcService
    {
        private readonly JBusBridge m_bridge;

        public ManagedToNativeBridge(JBusBridge a_bridge, string a_jsonrpcSessionId, string a_ns = "ManagedToNativeBridge")
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            m_bridge = a_bridge;
        }

        /// <summary>
        /// Sends a_command with the elements of the a_params array as its parameters.
        /// </summary>
        [JsonRpcMethod("", "")]
        public json JCall(string a_command, json a_params)
        {
            List<JSON> parameters = new List<JSON>();
            foreach (json item in a_params)
            {
                parameters.Add(item.asJSON());
            }

            return (json)m_bridge.JCall(a_command, parameters);
        }
    }
}
