using System;
using RenneRa;

namespace LORSAVAN
{
    /// <summary>
    /// <para>FW5 backend json-rpc module - FW appconfig module.</para>
    /// This call should implemented only once within one ADS application, and always placed in ADS' backend.
    /// For other json-rpc characteristic settings, please reference json-rpc definition doc.
    /// </summary>
    public class JBusAppConfig : JsonRpcService
    {
        /// <summary>
        /// This is the native bus session that every call is forwarded to, separate from the
        /// JSON-RPC session passed to the base.
        /// </summary>
        private String _nativeSessionID;
        /// <summary>
        /// required-version: default:"99999"
        /// </summary>
        public JBusAppConfig(string a_jsonrpcSessionId, string a_nativeSessionID, string a_ns = "APPCONFIG")
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            this._nativeSessionID = a_nativeSessionID;
        }
        /// <summary>
        /// get configs
        /// 
        /// required-version: default:"99999"
        /// access-level:     default:"js"
        ///
        /// </summary>
        [JsonRpcMethod("", "")]
        public JBusType.json get(string a_key)
        {
            // Every failure from the bus, not only a missing key, is reported as "not found".
            try
            {
                var val = LORSAVAN.AppConfig.get(a_key, this._nativeSessionID);
                return val;
            }
            catch
            {
                // The caller-supplied key is echoed back unchanged in the error text.
                throw new JsonRpcException(-32000, "Config key " + a_key + " not found.");
            }
        }

        /// <summary>
        /// set configs
        /// 
        /// required-version: default:"99999"
        ///
        /// </summary>
        [JsonRpcMethod("", "")]
        public bool set(string a_key, JBusType.json a_val)
        {
            // Any exception is replaced by a generic error, so the original cause does not reach
            // the client.
            try
            {
                LORSAVAN.AppConfig.set(a_key, a_val, this._nativeSessionID);
                return true;
            }
            catch
            {
                throw new JsonRpcException(-32000, "Error applying configs.");
            }
        }

        /// <summary>
        /// check configs exists or not
        /// 
        /// required-version: default:"99999"
        ///
        /// </summary>
        [JsonRpcMethod("", "")]
        public bool exists(string a_key)
        {
            // This is the only method here with no handler, so a bus failure propagates as
            // whatever the service base makes of it.
            bool val = LORSAVAN.AppConfig.exists(a_key, this._nativeSessionID);
            return val;
        }

        /// <summary>
        /// Load and modify base on current app mode configurations.
        /// 
        /// required-version: default:"99999"
        /// access-level:     default:"js"
        ///
        /// </summary>
        [JsonRpcMethod("", "")]
        public JBusType.json loadAppMode()
        {
            try
            {
                // An empty argument string is passed, so callers through RPC get the stored or
                // file mode with no overrides.
                var val = LORSAVAN.AppConfig.loadAppMode(this._nativeSessionID, "");
                return val;
            }
            catch
            {
                throw new JsonRpcException(-32000, "Error loading app mode.");
            }
        }

        /// <summary>
        /// setAppMode
        /// 
        /// required-version: default:"99999"
        ///
        /// </summary>
        [JsonRpcMethod("", "")]
        public bool setAppMode(JBusType.json mode)
        {
            try
            {
                // Exceptions, including the path check in getModeFileURI, all become the same
                // generic RPC error.
                var val = LORSAVAN.AppConfig.setAppMode(mode, this._nativeSessionID);
                return val;
            }
            catch
            {
                throw new JsonRpcException(-32000, "Error saving app mode.");
            }
        }
    }
}
