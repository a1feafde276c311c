using System;
using RenneRa;

namespace Host
{
    /// <summary>
    /// Does the native host's part, as far as it runs here: creates the back end the way FWWindow
    /// does, then answers JSON-RPC requests read from standard input, one a line, printing each
    /// reply on its own line as the page would receive it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // FWWindow names its session after the clock.
            string sessionId = DateTime.Now.ToString();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                JsonRpcStateAsync state = new JsonRpcStateAsync(result => Console.WriteLine(((JsonRpcStateAsync)result).Result), null);
                state.JsonRpc = line;
                JsonRpcProcessor.Process(sessionId, state, null);
                state.AsyncWaitHandle.WaitOne();
            }

            return 0;
        }
    }
}
