using System;
using JBusType;
using RenneRa;
using Xunit;

// The back end keeps process-wide state (the logger, AppConfig's session table) that one window
// at a time uses; the tests take turns as well.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Registers itself in the session under the given namespace when constructed; no other setup
    /// is needed.
    /// </summary>
    public class SampleService : JsonRpcService
    {
        public SampleService(string a_sessionId, string a_ns)
            : base(a_sessionId, a_ns, true, false)
        {
        }

        [JsonRpcMethod("", "")]
        public string echo(string a_text, int a_times = 1)
        {
            // The default for a_times lets named params omit it.
            return string.Concat(System.Linq.Enumerable.Repeat(a_text, a_times));
        }

        [JsonRpcMethod]
        public int add(int a_left, int a_right)
        {
            return a_left + a_right;
        }

        [JsonRpcMethod]
        public json fail()
        {
            // Code and message reach the reply unchanged.
            throw new JsonRpcException(-32000, "failed");
        }

        [JsonRpcMethod]
        public bool crash()
        {
            // Becomes -32603 carrying the message in a reply, but a direct JCall rethrows it.
            throw new InvalidOperationException("boom");
        }

        /// <summary>
        /// Without the attribute the method cannot be called and gives -32601.
        /// </summary>
        public string unexported()
        {
            return "x";
        }
    }

    /// <summary>
    /// Built as a prototype, it cannot be called itself; callers get instances from
    /// CreateInstanceOf.
    /// </summary>
    public class CounterService : JsonRpcService
    {
        private int m_count;

        public CounterService(string a_sessionId, string a_ns, bool a_prototype, int a_start)
            : base(a_sessionId, a_ns, !a_prototype, a_prototype)
        {
            m_count = a_start;
        }

        public override JsonRpcService CreateInstanceOf(string a_newNS, params object[] a_params)
        {
            // The first creation parameter is the start count: a start of 40 makes the first
            // next() return 41.
            return new CounterService(sessionId, a_newNS, false, (int)a_params[0]);
        }

        [JsonRpcMethod]
        public int next()
        {
            return ++m_count;
        }
    }

    public class RenneRaTests
    {
        private static string Call(string a_session, string a_request)
        {
            string delivered = null;
            // The callback result is checked against state.Result, so a reply delivered only one
            // way fails.
            JsonRpcStateAsync state = new JsonRpcStateAsync(r => delivered = ((JsonRpcStateAsync)r).Result, null);
            state.JsonRpc = a_request;
            JsonRpcProcessor.Process(a_session, state, "ctx");
            // The 10 s bound turns a lost reply into a failure instead of a hang.
            Assert.True(state.AsyncWaitHandle.WaitOne(10000));
            Assert.Equal(state.Result, delivered);
            return state.Result;
        }

        [Fact]
        public void RequestTextReachesTheServiceMethod()
        {
            new SampleService("rpc-call", "Sample::v1");
            new SampleService("rpc-call", "Dot");

            // "::" and "." both separate namespace from method, and a bare method name and a
            // class-name path also resolve.
            Assert.Equal("{\"jsonrpc\":\"2.0\",\"result\":\"abab\",\"id\":7}",
                Call("rpc-call", "{\"jsonrpc\":\"2.0\",\"method\":\"Sample::v1::echo\",\"params\":[\"ab\",2],\"id\":7}"));
            Assert.Contains("\"result\":\"ab\"", Call("rpc-call", "{\"method\":\"Sample::v1::echo\",\"params\":{\"a_text\":\"ab\"},\"id\":1}"));
            Assert.Contains("\"result\":\"ab\"", Call("rpc-call", "{\"method\":\"Dot.echo\",\"params\":[\"ab\"],\"id\":1}"));
            Assert.Contains("\"result\":\"ab\"", Call("rpc-call", "{\"method\":\"echo\",\"params\":[\"ab\"],\"id\":1}"));
            Assert.Contains("\"result\":\"ab\"", Call("rpc-call", "{\"method\":\"any.SampleService.echo\",\"params\":[\"ab\"],\"id\":1}"));
        }

        [Fact]
        public void BadRequestsGetErrorReplies()
        {
            new SampleService("rpc-errors", "Sample");

            // Empty or truncated text gives -32700, a missing method -32600, an unknown one
            // -32601, and wrong, extra or missing arguments -32602.
            Assert.Contains("\"code\":-32700", Call("rpc-errors", ""));
            Assert.Contains("\"code\":-32700", Call("rpc-errors", "{\"method\":"));
            Assert.Contains("\"code\":-32600", Call("rpc-errors", "{\"params\":[],\"id\":2}"));
            Assert.Contains("\"code\":-32601", Call("rpc-errors", "{\"method\":\"Sample::unexported\",\"id\":3}"));
            Assert.Contains("\"code\":-32601", Call("rpc-errors", "{\"method\":\"Other::echo\",\"params\":[\"a\"],\"id\":3}"));
            Assert.Contains("\"code\":-32601", Call("rpc-errors", "{\"method\":\"Other.echo\",\"params\":[\"a\"],\"id\":3}"));
            Assert.Contains("\"code\":-32602", Call("rpc-errors", "{\"method\":\"Sample::echo\",\"params\":[5],\"id\":4}"));
            Assert.Contains("\"code\":-32602", Call("rpc-errors", "{\"method\":\"Sample::echo\",\"params\":[\"a\",1,2],\"id\":4}"));
            Assert.Contains("\"code\":-32602", Call("rpc-errors", "{\"method\":\"Sample::echo\",\"params\":{},\"id\":4}"));
        }

        [Fact]
        public void ExceptionsInsideAMethodBecomeErrorReplies()
        {
            new SampleService("rpc-throw", "Sample");

            Assert.Equal("{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32000,\"message\":\"failed\"},\"id\":5}",
                Call("rpc-throw", "{\"method\":\"Sample::fail\",\"id\":5}"));
            Assert.Contains("{\"code\":-32603,\"message\":\"boom\"}", Call("rpc-throw", "{\"method\":\"Sample::crash\",\"id\":6}"));
            Assert.Throws<InvalidOperationException>(() => Handler.GetSessionHandler("rpc-throw").JCall("Sample::crash"));
        }

        [Fact]
        public void PreProcessHandlerSeesEachRequestAndCanRejectIt()
        {
            new SampleService("rpc-pre", "Sample");
            object seen = null;
            // A returned exception rejects the request and null lets it through; context is the
            // third argument passed to Process.
            Handler.GetSessionHandler("rpc-pre").PreProcess = (request, context) =>
            {
                seen = context;
                return (string)request["method"] == "Sample::crash" ? new JsonRpcException(-32001, "refused") : null;
            };

            Assert.Contains("\"code\":-32001,\"message\":\"refused\"", Call("rpc-pre", "{\"method\":\"Sample::crash\",\"id\":1}"));
            Assert.Contains("\"result\":\"a\"", Call("rpc-pre", "{\"method\":\"Sample::echo\",\"params\":[\"a\"],\"id\":2}"));
            Assert.Equal("ctx", seen);
        }

        [Fact]
        public async System.Threading.Tasks.Task OutboundCallsAndInstances()
        {
            // The handler is fetched before any service exists, so it must still find services
            // registered later.
            Handler handler = Handler.GetSessionHandler("rpc-out");
            new SampleService("rpc-out", "Sample");
            new CounterService("rpc-out", "Counter", true, 0);

            Assert.Equal("xx", (string)handler.JCall("Sample::echo", "x", 2));
            Assert.Equal("y", (string)await handler.JCallAsync("Sample::echo", new json("y")));
            // Calling the prototype directly fails.
            Assert.Throws<JsonRpcException>(() => handler.JCall("Counter::next"));

            string instance = handler.CreateInstanceOf("Counter", 40);
            Assert.Equal(41, (int)handler.JCall(instance + "::next"));
            Assert.Contains("\"result\":42", Call("rpc-out", "{\"method\":\"" + instance + "::next\",\"id\":1}"));
            Assert.True(handler.RemoveInstance(instance));
            // Once removed, the instance namespace no longer resolves.
            Assert.Throws<JsonRpcException>(() => handler.JCall(instance + "::next"));
            // A service with no CreateInstanceOf override cannot be instantiated.
            Assert.Throws<JsonRpcException>(() => handler.CreateInstanceOf("Sample"));
        }

        [Fact]
        public void NativeSideCallsAManagedMethodThroughTheProxy()
        {
            new SampleService("rpc-proxy", "Sample");
            // The native side uses JSON, a different type from json.
            JSON args = JSON.parse("[\"ab\",3]");

            JSON result = new JBusProxy.JBusBridgeProxy("rpc-proxy").JCall("Sample::echo", args);

            Assert.Equal("ababab", result.asString());
            // Parsed, an array of small numbers is Binary.
            Assert.Equal(5, new JBusProxy.JBusBridgeProxy("rpc-proxy").JCall("Sample::add", JSON.parse("[2,3]")).asNumber());
        }

        [Fact]
        public void ModuleLoaderCreatesAServiceFromALoadedAssembly()
        {
            ModuleLoader loader = ModuleLoader.GetInstance();

            // Loading a missing file or registering an unknown class returns false rather than
            // throwing.
            Assert.False(loader.load("no/such/FWMBus.dll"));
            Assert.False(loader.register("NoSuchClass", new object[0]));
            Assert.True(loader.load(typeof(SampleService).Assembly.Location));
            // The register arguments are the constructor's: session, then namespace.
            Assert.True(loader.register("SampleService", new object[] { "rpc-module", "Loaded" }));
            Assert.Equal("z", (string)Handler.GetSessionHandler("rpc-module").JCall("Loaded::echo", "z"));
            // The back end's own assembly holds window types that cannot load under Mono.
            Assert.True(loader.load(typeof(Handler).Assembly.Location));
            Assert.True(loader.register("SystemInfo", new object[] { "rpc-module", "SYS" }));
            Assert.Equal(Environment.OSVersion.ToString(), (string)Handler.GetSessionHandler("rpc-module").JCall("SYS::getOSVersion"));
        }
    }
}
