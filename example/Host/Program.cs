using System;
using System.IO;
using JBusCore;
using JsonRpcEvents;
using LORSAVAN;
using RenneRa;

namespace Host
{
    /// <summary>
    /// Does the native host's part, as far as it runs here: opens a native session on the engine,
    /// creates the back end the way FWWindow does (the parts that need no WPF), then answers
    /// JSON-RPC requests read from standard input, one a line, printing each reply on its own
    /// line as the page would receive it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // FWWindow names its session after the clock; the host hands it the native session.
            string sessionId = DateTime.Now.ToString();
            CreateBackend(sessionId, "host-" + sessionId);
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

        /// <summary>
        /// What FWWindow creates for a session, in its order.
        /// </summary>
        public static void CreateBackend(string sessionId, string nativeSessionId)
        {
            // FWWindow.initResolver, initJBridge
            UrlResolver resolver = new UrlResolver(sessionId, nativeSessionId, "mgmt");
            JBusBridge bridge = new JBusBridge(nativeSessionId);
            bridge.initProxies(nativeSessionId, sessionId);

            // FWWindow.initStateMachine, initRpcEssential, backgroundThread
            new StateMachine(sessionId, nativeSessionId, "StateMachine");
            new JBusAppConfig(sessionId, nativeSessionId, "JBusAppConfig");
            new JsonRpcEventManager(sessionId, "JsonRpcEventManager");
            new ManagedToNativeBridge(bridge, sessionId, "ManagedToNativeBridge");
            new FWProcess(sessionId, "FWProcess");
            new Logger(sessionId);
            new SystemInfo(sessionId);
            new User(sessionId);
            new AlviZoSNMP(sessionId);
            new mDNS(sessionId);
            resolver.AddScheme(new PBResolver(sessionId));
            resolver.AddScheme(new FileResolver());
            resolver.AddScheme(new HTTPResolver());
            resolver.AddScheme(new InfoResolver(sessionId));
            resolver.AddScheme(new JBUSResolver(sessionId));
            resolver.AddScheme(new RegistryResolver());
            resolver.AddScheme(new TIPSResolver(sessionId));
            resolver.AddScheme(new AlviZoSNMPResolver(sessionId));
            new LicenseManager(sessionId);
            try
            {
                PluginCache pluginCache = new PluginCache(FWStorageFolder.CreateFolderFromPathAsync(Path.Combine(Path.GetTempPath(), "Backend")).Result, sessionId);
                string installDir = AppDomain.CurrentDomain.BaseDirectory;
                resolver.AddScheme(new DataResolver(pluginCache, resolver, installDir));
                resolver.AddScheme(new PathResolver(pluginCache, resolver, installDir));
                resolver.AddScheme(new PackagedResourceResolver(pluginCache, resolver, sessionId));
            }
            catch (NotSupportedException e)
            {
                // The plugin cache names its keys and paths through the hidden strings.
                Console.Error.WriteLine("Plugin cache not started: " + e.Message);
            }

            resolver.AddJStream(new JStreamFile(sessionId));
            resolver.AddScheme(new AlviZoNetworkResolver(sessionId));
            resolver.AddJStream(new JStreamNetwork(sessionId));
        }
    }
}
