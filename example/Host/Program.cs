using System;
using System.IO;
using MELLATEC;
using Microsoft.Samples.Printing.PrinterExtension;
using PrintTicketHelper;
using Windows.Devices.Printers.Extensions;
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
            UrlResolver resolver = CreateBackend(sessionId, "host-" + sessionId);
            ConfigureLogger("host-" + sessionId);
            new JBusSocket(sessionId);
            // FWWindow.backgroundThread: with logCache on, the window takes bus clients' events.
            JBusType.json mode = AppConfig.loadAppMode("host-" + sessionId, "");
            if (mode.ContainsKey("logCache") && (bool)mode["logCache"])
            {
                new JsonRpcEventClient(sessionId, "");
            }

            CreatePrinterServices(resolver, sessionId, "host-" + sessionId, args.Length > 0 ? args[0] : "Printer");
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
        public static UrlResolver CreateBackend(string sessionId, string nativeSessionId)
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
            return resolver;
        }

        /// <summary>
        /// FWWindow.loadCommonAPIPath: the logger takes its configuration from the app mode. A
        /// default log file goes to %APPDATA%, which the host provides.
        /// </summary>
        public static void ConfigureLogger(string nativeSessionId)
        {
            if (Environment.GetEnvironmentVariable("APPDATA") == null)
            {
                Environment.SetEnvironmentVariable("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }

            JBusType.json mode = AppConfig.loadAppMode(nativeSessionId, "");
            if (!mode.ContainsKey("logFile") || (string)mode["logFile"] == null)
            {
                mode["logFile"] = "none";
            }

            try
            {
                FWLogger.Logger.SetConfig(mode.stringify(false));
            }
            catch (Exception e)
            {
                // FWWindow reports a configuration that the logger rejects to the event log.
                Console.Error.WriteLine("Logger not configured: " + e.Message);
            }
        }

        /// <summary>
        /// What the print preferences window sets up for its printer (PrintPreferences.initAPP).
        /// </summary>
        public static void CreatePrinterServices(UrlResolver resolver, string sessionId, string nativeSessionId, string printerName)
        {
            // The host opens its native session for the printer.
            JBusBridgeCPP.OpenSession(nativeSessionId, printerName);
            PrinterExtensionEventArgs printer = new PrinterExtensionEventArgs(PrintExtensionContext.FromDeviceId(printerName));
            DSDK sdk = new DSDK(sessionId, nativeSessionId, "DEV_OK");
            // What the engine or the hidden strings cannot give here stops that step alone.
            Step("upgradeQPB", () => sdk.upgradeQPB(sessionId, nativeSessionId, printer, resolver, ""));
            Step("loadpt", () =>
            {
                sdk.m_pthelper = new PrintTicket(printer.Ticket, sessionId, nativeSessionId);
                sdk.m_pthelper.loadpt();
            });
            Step("initDSDK", () => sdk.initDSDK(printer, resolver, "").Wait());
        }

        private static void Step(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(name + ": " + (e.InnerException ?? e).Message);
            }
        }
    }
}
