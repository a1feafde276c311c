namespace RenneRa
{
    /// <summary>
    /// Base of every service. Constructing one with a_register set publishes its JsonRpcMethod
    /// methods as "a_ns::method" in the session's handler; with a_instance set it is also the
    /// prototype from which Handler.CreateInstanceOf(a_ns, ...) makes new instances.
    /// </summary>
    public class JsonRpcService
    {
        protected string sessionId = "";

        protected string localNamespace = "";

        protected JsonRpcService()
        {
        }

        protected JsonRpcService(string a_jsonrpcSessionId, string a_ns, bool a_register = true, bool a_instance = false)
        {
            sessionId = a_jsonrpcSessionId;
            localNamespace = a_ns;
            Handler handler = Handler.GetSessionHandler(a_jsonrpcSessionId);
            if (a_register)
            {
                handler.Register(a_ns, this);
            }

            if (a_instance)
            {
                handler.AddPrototype(a_ns, this);
            }
        }

        public string getNamespace()
        {
            return localNamespace;
        }

        /// <summary>
        /// Makes a copy of this service under a_newNS; a service that is a prototype overrides it.
        /// </summary>
        public virtual JsonRpcService CreateInstanceOf(string a_newNS, params object[] a_params)
        {
            throw new JsonRpcException((int)error_response.INTERNAL, localNamespace + " has no instances");
        }
    }
}
