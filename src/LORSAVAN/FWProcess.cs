using RenneRa;

namespace LORSAVAN
{
    /// <summary>
    /// The window's "FWProcess" service namespace.
    /// </summary>
    public class FWProcess : JsonRpcService
    {
        public FWProcess(string a_jsonrpcSessionId, string a_ns = "FWProcess")
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
        }
    }
}
