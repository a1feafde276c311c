using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JBusCore;
using JBusType;
using LORSAVAN;
using RenneRa;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Receives event callbacks, as a page's handler would.
    /// </summary>
    public class EventSink : JsonRpcService
    {
        public readonly List<string> Seen = new List<string>();

        public readonly AutoResetEvent Called = new AutoResetEvent(false);

        public EventSink(string a_sessionId)
            : base(a_sessionId, "Sink", true, false)
        {
        }

        [JsonRpcMethod]
        public bool onEvent(string a_param, json a_data)
        {
            lock (Seen)
            {
                Seen.Add(a_param + "=" + a_data.stringify(false));
            }

            Called.Set();
            return true;
        }
    }

    /// <summary>
    /// The back end as the start program creates it, called as the page calls it.
    /// </summary>
    public class BackendTests
    {
        /// <summary>
        /// Each call starts a back end under a fresh session, so tests share no state held by
        /// session.
        /// </summary>
        private static string Start()
        {
            string session = Guid.NewGuid().ToString("N");
            Host.Program.CreateBackend(session, "native-" + session);
            return session;
        }

        /// <summary>
        /// The method name and the raw params are spliced into the request unescaped. Gives the
        /// result, or the error object when the call failed, so callers read "message" or "code"
        /// from failures.
        /// </summary>
        private static json Call(string a_session, string a_method, string a_params)
        {
            JsonRpcStateAsync state = new JsonRpcStateAsync(null, null);
            state.JsonRpc = "{\"jsonrpc\":\"2.0\",\"method\":\"" + a_method + "\",\"params\":" + a_params + ",\"id\":1}";
            JsonRpcProcessor.Process(a_session, state, null);
            // The reply comes on another thread; ten seconds is the limit before the test fails.
            Assert.True(state.AsyncWaitHandle.WaitOne(10000));
            json reply = json.parse(state.Result);
            return reply.ContainsKey("result") ? reply["result"] : reply["error"];
        }

        [Fact]
        public void PageCallsTheEngineThroughTheManagedToNativeBridge()
        {
            string session = Start();

            Assert.True((bool)Call(session, "ManagedToNativeBridge::JCall", "[\"SetPrinterDataAsString\",[\"printer\",\"Tray\",\"2\"]]"));
            Assert.Equal("2", (string)Call(session, "ManagedToNativeBridge::JCall", "[\"GetPrinterDataAsString\",[\"printer\",\"Tray\"]]"));
            // Licence calls sent through the bridge are answered with an error, not a result.
            Assert.Contains("The engine refuses SHARK.setLicenseInfo", (string)Call(session, "ManagedToNativeBridge::JCall", "[\"SHARK.setLicenseInfo\",[\"key\",\"value\"]]")["message"]);
        }

        [Fact]
        public void StateMachineAndAppConfigKeepValuesThroughTheEngine()
        {
            string session = Start();

            Assert.Equal("{\"features\":{\"Color\":\"Red\"},\"options\":{}}", Call(session, "StateMachine::setValue", "[{\"Color\":\"Red\"}]").stringify(false));
            Assert.Equal("Red", (string)Call(session, "StateMachine::getValue", "[\"Color\"]"));
            Assert.Equal("No value for feature Size", (string)Call(session, "StateMachine::getValue", "[\"Size\"]")["message"]);
            Assert.Equal("{\"features\":{\"Color\":\"Red\"},\"options\":{}}", Call(session, "StateMachine::getFeatureMap", "[]").stringify(false));
            // Values come back as strings (3 gives "3"), and the map returned holds only this
            // call's features.
            Assert.Equal("{\"features\":{\"Copies\":\"3\"},\"options\":{}}", Call(session, "StateMachine::setValue", "[{\"Copies\":3}]").stringify(false));
            // Even after the second setValue, the initial values still hold Color from the first
            // one.
            Assert.Equal("Red", (string)Call(session, "StateMachine::setInitialValues", "[]")["features"]["Color"]);
            // Another printer's session has its own initial state.
            string other = Start();
            Call(other, "StateMachine::setValue", "[{\"Size\":\"A4\"}]");
            // The other session's initial state has only its own feature, not this session's
            // Color.
            Assert.Equal("{\"features\":{\"Size\":\"A4\"},\"options\":{}}", Call(other, "StateMachine::setInitialValues", "[]").stringify(false));

            Assert.False((bool)Call(session, "JBusAppConfig::exists", "[\"key\"]"));
            Assert.True((bool)Call(session, "JBusAppConfig::set", "[\"key\",{\"a\":[1,\"b\"]}]"));
            Assert.True((bool)Call(session, "JBusAppConfig::exists", "[\"key\"]"));
            Assert.Equal("{\"a\":[1,\"b\"]}", Call(session, "JBusAppConfig::get", "[\"key\"]").stringify(false));
        }

        [Fact]
        public void AppModeIsReadFromAndWrittenToTheModeFileUnderHome()
        {
            string session = Start();
            string home = Environment.GetEnvironmentVariable("HOME");
            // HOME is moved to a temporary folder so the mode file read and written is one the
            // test made.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "mode"));
            File.WriteAllText(Path.Combine(folder, "mode", "office.json"), "{\"logCache\":false,\"theme\":\"dark\"}");
            Environment.SetEnvironmentVariable("HOME", folder);
            try
            {
                Call(session, "JBusAppConfig::set", "[\"appModeCache\",\"office\"]");

                // The mode named by appModeCache picks mode/office.json; its contents come back
                // with appModeCache added.
                Assert.Equal("{\"logCache\":false,\"theme\":\"dark\",\"appModeCache\":\"office\"}", Call(session, "JBusAppConfig::loadAppMode", "[]").stringify(false));
                Assert.True((bool)Call(session, "JBusAppConfig::setAppMode", "[{\"theme\":\"light\"}]"));
                // setAppMode replaces the whole file: logCache and the dark theme are gone.
                Assert.Equal("{\"theme\":\"light\"}", File.ReadAllText(Path.Combine(folder, "mode", "office.json")));
            }
            finally
            {
                // The environment belongs to the whole process, so HOME is put back for the other
                // tests.
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        [Fact]
        public void StartGoesOnWhenTheLogFolderIsMissing()
        {
            string appData = Environment.GetEnvironmentVariable("APPDATA");
            // APPDATA points at a folder that does not exist, and the logger is closed first so it
            // is set up again from that.
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing"));
            FWLogger.Logger.Close();
            try
            {
                Host.Program.ConfigureLogger("native-" + Guid.NewGuid().ToString("N"));

                // The printer services read the level while they are set up.
                Assert.True(System.Threading.Tasks.Task.Run(() => FWLogger.Logger.GetCurrentLogLevel()).Wait(5000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("APPDATA", appData);
            }
        }

        [Fact]
        public void SessionSendsTheNamesItDoesNotHoldToTheEngine()
        {
            string session = Start();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{\"a\":{\"b\":[1,2]}}");

            Assert.True((bool)Call(session, "util.isFileExists", "[\"" + new Uri(file).AbsoluteUri + "\"]"));
            // The second argument is a JSONPath filter: $.a.b[1] picks 2 from [1,2].
            Assert.Equal(2, (int)Call(session, "mgmt::getResource", "[\"" + new Uri(file).AbsoluteUri + "\",\"$.a.b[1]\"]"));
            // The answer follows DO_NOT_TRACK: "1" gives false, anything else true.
            Assert.Equal(Environment.GetEnvironmentVariable("DO_NOT_TRACK") != "1", (bool)Call(session, "USER::getPrivacyAllowed", "[]"));
            json missing = Call(session, "nothing::here", "[]");
            // -32601 is the JSON-RPC code for a method that is not found.
            Assert.Equal(-32601, (int)missing["code"]);
            Assert.Equal("Method not found: nothing::here", (string)missing["message"]);
        }

        [Fact]
        public void EndpointAnswersAJsonRpcRequestPostedOverHttp()
        {
            string session = Start();
            // The endpoint listens on the fixed port 8009, so nothing else on this machine may
            // hold that port while the test runs.
            new JBusSocket(session);
            string body = "{\"jsonrpc\":\"2.0\",\"method\":\"USER::getUserName\",\"params\":[],\"id\":7}";

            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", 8009))
            {
                // Content-Length counts characters, which equals bytes here because the body is
                // ASCII.
                byte[] request = System.Text.Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nHost: localhost\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                client.GetStream().Write(request, 0, request.Length);
                client.GetStream().ReadTimeout = 10000;
                // ReadToEnd returns only when the endpoint closes the connection; the timeout
                // stops a hang.
                string reply = new StreamReader(client.GetStream()).ReadToEnd();

                // The reply has no headers: the status line, a blank line, then the JSON body.
                Assert.StartsWith("HTTP/1.1 200 OK\r\n\r\n{", reply);
                Assert.Contains("\"result\":\"" + Environment.UserName + "\"", reply);
            }

            // A plain page request is answered with the address the endpoint serves on.
            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", 8009))
            {
                byte[] request = System.Text.Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                client.GetStream().ReadTimeout = 10000;

                // The body of the answer is a line break followed by the address H168_GetLocalIp
                // gives for tcp on port 8009.
                Assert.Equal("\r\n" + (string)Call(session, "H168_GetLocalIp", "[\"tcp\",\"8009\"]"), new StreamReader(client.GetStream()).ReadToEnd());
            }
        }

        [Fact]
        public void TransitionConvertsFeaturesAndOptionsBothWays()
        {
            json value = json.parse("{\"features\":{\"Color\":\"Red\"},\"options\":{\"Color\":{\"Red\":true,\"Blue\":false}}}");

            JsonTransition transition = new JsonTransition(value);

            Assert.Equal("Red", transition.Features["Color"]);
            Assert.False(transition.Options["Color"]["Blue"]);
            // Converting back must give exactly the JSON that went in.
            Assert.Equal(value.stringify(false), transition.ToJson().stringify(false));
        }

        [Fact]
        public void EventsReachListenersAndRetainedDataIsReplayed()
        {
            string session = Start();
            EventSink sink = new EventSink(session);

            // Listen returns an id that StopListen later takes.
            string id = (string)Call(session, "JsonRpcEventManager::Listen", "[\"ev\",\"Sink::onEvent\",\"p\"]");
            Assert.True((bool)Call(session, "JsonRpcEventManager::Emit", "[\"ev\",\"hello\"]"));
            Assert.True(sink.Called.WaitOne(5000));
            Assert.True((bool)Call(session, "JsonRpcEventManager::StopListen", "[\"" + id + "\"]"));

            // Data emitted with timeout 0 is kept and replayed to listeners added later; with
            // timeout "1" it is gone before the 50 ms sleep ends.
            Call(session, "JsonRpcEventManager::Emit", "[\"kept\",{\"data\":{\"n\":1},\"timeout\":0}]");
            Call(session, "JsonRpcEventManager::Emit", "[\"gone\",{\"data\":2,\"timeout\":\"1\"}]");
            Thread.Sleep(50);
            Call(session, "JsonRpcEventManager::Listen", "[\"gone\",\"Sink::onEvent\",\"q\"]");
            Call(session, "JsonRpcEventManager::Listen", "[\"kept\",\"Sink::onEvent\",\"r\"]");
            Assert.True(sink.Called.WaitOne(5000));
            // The wait lets any late callback arrive, so the check below also proves "gone" was
            // never replayed and data 2 never delivered.
            Thread.Sleep(200);

            // The replayed entry carries only the inner data, {"n":1}, not the wrapper with data
            // and timeout.
            Assert.Equal(new[] { "p=\"hello\"", "r={\"n\":1}" }, sink.Seen);
        }

        [Fact]
        public void EventClientDispatchesToItsLocalCallbacks()
        {
            string session = Start();
            JsonRpcEvents.JsonRpcEventClient client = new JsonRpcEvents.JsonRpcEventClient(session, "");
            ManualResetEvent called = new ManualResetEvent(false);
            string seen = null;

            Assert.True(client.Listen("ready", (name, data) => { seen = name + ":" + data.stringify(false); called.Set(); return true; }));
            Call(session, "JsonRpcEventManager::Emit", "[\"ready\",[\"x\"]]");

            Assert.True(called.WaitOne(5000));
            Assert.Equal("ready:[\"x\"]", seen);
        }

        [Fact]
        public void ResolverReadsAndWritesFilesAndReportsWhatItCannotFind()
        {
            string session = Start();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string uri = new Uri(Path.Combine(dir, "a.txt")).AbsoluteUri;

            // setResource answers an empty string on success; a second write replaces the first.
            Assert.Equal("", (string)Call(session, "mgmt::setResource", "[\"" + uri + "\",\"hello\",\"\"]"));
            Assert.Equal("hello", Call(session, "mgmt::getResource", "[\"" + uri + "\",\"\"]").ToUTF8());
            Assert.Equal("", (string)Call(session, "mgmt::setResource", "[\"" + uri + "\",\"again\",\"\"]"));
            Assert.Equal("again", Call(session, "mgmt::getResource", "[\"" + uri + "\",\"\"]").ToUTF8());
            Assert.True((bool)Call(session, "mgmt::exists", "[\"" + uri + "\"]"));
            // Found resources come back keyed by URI, and URIs that could not be read are listed
            // under NotFound.
            json batch = Call(session, "mgmt::getResourceBatch", "[[{\"Uri\":\"" + uri + "\",\"Filter\":\"\"},{\"Uri\":\"" + uri + ".none\",\"Filter\":\"\"}]]");
            Assert.Equal("again", batch["Resources"][uri].ToUTF8());
            Assert.Equal(uri + ".none", (string)batch["NotFound"][0]);
            // A string that is not a URI, or a scheme with no resolver, gives error -32000.
            Assert.Equal(-32000, (int)Call(session, "mgmt::getResource", "[\"no uri\",\"\"]")["code"]);
            Assert.Equal(-32000, (int)Call(session, "mgmt::getJStream", "[\"nostream://x/y\"]")["code"]);
        }

        [Fact]
        public void RegistryAndPbSchemesReadAndWriteValues()
        {
            string session = Start();
            string key = "Software\\BackendTests" + Guid.NewGuid().ToString("N");
            // Registry URIs take the hive as host and the key path with forward slashes; the value
            // name follows the last slash.
            string uri = "registry://HKEY_CURRENT_USER/" + key.Replace("\\", "/") + "/";
            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\" + key, "blob", new byte[] { 1, 2, 3 }, Microsoft.Win32.RegistryValueKind.Binary);

            Assert.Equal("", (string)Call(session, "mgmt::setResource", "[\"" + uri + "name\",\"lab\",\"\"]"));
            Assert.Equal("lab", Call(session, "mgmt::getResource", "[\"" + uri + "name\",\"\"]").ToUTF8());
            // ?type=binary reads a binary value as bytes; writing text to it, or text that is not
            // a number to a dword, fails with -32000.
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])Call(session, "mgmt::getResource", "[\"" + uri + "blob?type=binary\",\"\"]"));
            Assert.Equal(-32000, (int)Call(session, "mgmt::setResource", "[\"" + uri + "blob?type=binary\",\"x\",\"\"]")["code"]);
            Assert.Equal(-32000, (int)Call(session, "mgmt::setResource", "[\"" + uri + "count?type=dword\",\"many\",\"\"]")["code"]);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key);

            // A stream on a nested pb path writes the host's whole tree back.
            PBResolver pb = new PBResolver(session);
            pb.ResolveSet(new Uri("pb://db1/a/b"), "1", null).Wait();
            pb.ResolveSet(new Uri("pb://db1/c"), "2", null).Wait();
            using (Stream stream = pb.Resolve(new Uri("pb://db1/a/b"), UrlResolver.ResolveOptions.OpenIfExists).Result)
            {
                stream.SetLength(0);
                // 51 is the character "3", which replaces the value at a/b.
                stream.Write(new byte[] { 51 }, 0, 1);
                stream.Flush();
            }
            // After the flush the whole db1 tree is written back, so c keeps "2" next to the new
            // a/b.
            Assert.Equal("{\"a\":{\"b\":\"3\"},\"c\":\"2\"}", (string)new PBResolver(session).ResolveGet(new Uri("pb://db1/"), null).Result);
        }

        [Fact]
        public void HttpAndJbusSchemesReachTheirTargets()
        {
            string session = Start();
            new CounterService(session, "COUNTER", false, 0);
            // A free port is found by binding a socket to port 0 and closing it, then the HTTP
            // listener takes that port.
            int port;
            using (System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
            {
                socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                port = ((System.Net.IPEndPoint)socket.LocalEndPoint).Port;
            }

            System.Net.HttpListener server = new System.Net.HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string posted = null;
            System.Threading.Tasks.Task.Run(() =>
            {
                // Exactly four requests come before the server stops: get, stat, exists and the
                // POST.
                for (int i = 0; i < 4; i++)
                {
                    System.Net.HttpListenerContext context = server.GetContext();
                    if (context.Request.HttpMethod == "POST")
                    {
                        posted = new StreamReader(context.Request.InputStream).ReadToEnd();
                    }

                    byte[] body = System.Text.Encoding.UTF8.GetBytes("page " + context.Request.Url.AbsolutePath);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                Assert.Equal("page /a.htm", Call(session, "mgmt::getResource", "[\"http://127.0.0.1:" + port + "/a.htm\",\"\"]").ToUTF8());
                // The size is that of the body "page /b", 7 bytes.
                Assert.Equal("{\"failed\":false,\"exists\":true,\"size\":7}", Call(session, "mgmt::stat", "[\"http://127.0.0.1:" + port + "/b\"]").stringify(false));
                Assert.True((bool)Call(session, "mgmt::exists", "[\"http://127.0.0.1:" + port + "/b\"]"));
                Call(session, "mgmt::setResource", "[\"http://127.0.0.1:" + port + "/c\",\"form=1\",\"\"]");
                // setResource on an http URI posts the value as the request body.
                Assert.Equal("form=1", posted);
            }
            finally
            {
                server.Stop();
            }

            // With the server stopped, stat reports failed and not existing instead of returning
            // an error.
            Assert.Equal("{\"failed\":true,\"exists\":false}", Call(session, "mgmt::stat", "[\"http://127.0.0.1:" + port + "/b\"]").stringify(false));
            // The host of a jbus URI names a service registered in upper case: counter reaches
            // COUNTER, sample reaches SAMPLE.
            Assert.Equal(1, (int)Call(session, "mgmt::getResource", "[\"jbus://counter/next\",\"\"]"));
            new SampleService(session, "SAMPLE");
            // The query of a jbus URI is passed on to the method, here echoed back.
            Assert.Equal("ribbon.size=3", (string)Call(session, "mgmt::getResource", "[\"jbus://sample/echo?ribbon.size=3\",\"\"]"));
            Assert.Equal(-32000, (int)Call(session, "mgmt::getResource", "[\"jbus://nothing/next\",\"\"]")["code"]);
        }

        [Fact]
        public void SnmpSetsGetsAndWalksTheDevicesOids()
        {
            string session = Start();

            Assert.True((bool)Call(session, "SNMP::setAddress", "[\"127.0.0.1\"]"));
            Assert.True((bool)Call(session, "SNMP::setSNMPVersion", "[\"2\"]"));
            Assert.Equal(0, (int)Call(session, "SNMP::setString", "[\"1.3.6.1.2.1.1.5.0\",\"lab\"]"));
            Assert.Equal("lab", (string)Call(session, "SNMP::getString", "[\"1.3.6.1.2.1.1.5.0\"]"));
            Call(session, "SNMP::setString", "[\"1.3.6.1.2.1.43.5.1.1.17.1\",\"b\"]");
            Call(session, "SNMP::setString", "[\"1.3.6.1.2.1.43.5.1.1.9.1\",\"a\"]");
            Call(session, "SNMP::setString", "[\"1.3.6.1.2.1.430.1\",\"outside\"]");

            // The walk returns values in OID order (…9.1 before …17.1), not in the order they were
            // set, and 1.3.6.1.2.1.430.1 lies outside 1.3.6.1.2.1.43 though its text starts the
            // same.
            Assert.Equal("[\"a\",\"b\"]", Call(session, "SNMP::getWStrings", "[\"1.3.6.1.2.1.43\"]").stringify(false));
            // In oid and snmp URIs the OID is written with underscores for dots; a value set
            // through one scheme reads back through the other.
            Assert.Equal("", (string)Call(session, "mgmt::setResource", "[\"oid://127.0.0.1/1_3_6_1_2_1_1_6_0?timeout=5000&retries=1\",\"room 2\",\"\"]"));
            Assert.Equal("room 2", Call(session, "mgmt::getResource", "[\"snmp://1_3_6_1_2_1_1_6_0?timeout=5000&retries=1\",\"\"]").ToUTF8());
            Assert.Contains("127.0.0.1", Call(session, "SNMP::localDiscovery", "[\"2\",\"public\",1,false]").stringify(false));
        }

        [Fact]
        public void MdnsReplyNamingAPrinterReachesTheStatusNotice()
        {
            string session = Start();
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            FWLogger.Logger.SetConfig("{\"loglevel\":255,\"logoutput\":[{\"type\":\"file\",\"params\":{\"filename\":\"" + log + "\"}}]}");
            DNS.Protocol.Response reply = new DNS.Protocol.Response();
            reply.AnswerRecords.Add(new DNS.Protocol.ResourceRecords.ResourceRecord(new DNS.Protocol.Domain("_http._tcp.local"), new DNS.Protocol.Domain("Lab._http._tcp.local").ToArray(), DNS.Protocol.RecordType.PTR));
            reply.AdditionalRecords.Add(new DNS.Protocol.ResourceRecords.IPAddressResourceRecord(new DNS.Protocol.Domain("Lab.local"), System.Net.IPAddress.Loopback));

            // What the browse socket hands to each datagram that comes back.
            typeof(mDNS).GetMethod("OnRecv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new mDNS(session, "MDNS2"), new object[] { null, reply.ToArray(), 0 });

            // The status is logged as JSON inside a string, so its quotes appear escaped in the
            // file.
            Assert.Contains("{\\\"DeviceStatus\\\":{\\\"EntityName\\\":\\\"Lab\\\",\\\"EntityIp\\\":\\\"127.0.0.1\\\"}}", File.ReadAllText(log));
        }

        [Fact]
        public void LicenceQuestionsAreRefused()
        {
            string session = Start();

            Assert.False((bool)Call(session, "LICENSEMANAGER::IsValid", "[\"file:///licence\"]"));
            Assert.Equal("InvalidHandle", (string)Call(session, "LICENSEMANAGER::CreateNewTrial", "[\"file:///licence\"]"));
            Assert.Equal("The engine refuses SHARK.setLicenseInfo", (string)Call(session, "LICENSEMANAGER::GetLicenseHandle", "[\"n\",\"p\",\"file:///licence\",\"file:///alias\",\"pw\"]")["message"]);
        }

        [Fact]
        public void FileStreamReadsAndWritesAtPositions()
        {
            string session = Start();
            string uri = new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt")).AbsoluteUri;

            string stream = (string)Call(session, "mgmt::getJStream", "[\"" + uri + "\"]");
            Call(session, stream + "::Write", "[\"abcdef\"]");
            // Read takes a position and a count: [2,2] reads "cd", and [4,5] stops at the end with
            // "ef".
            Assert.Equal("cd", Call(session, stream + "::Read", "[2,2]").ToUTF8());
            Assert.Equal("ef", Call(session, stream + "::Read", "[4,5]").ToUTF8());
            Call(session, stream + "::Write", "[\"XY\",2]");
            // Read with [-1,-1] must give exactly "abXY" after "XY" is written at position 2.
            Assert.Equal("abXY", Call(session, stream + "::Read", "[-1,-1]").ToUTF8());
            // Open on a stream that is already open still answers success.
            Assert.Equal("Open successful.", (string)Call(session, stream + "::Open", "[]"));
            Call(session, stream + "::Close", "[]");

            Assert.Contains("already Closed", (string)Call(session, stream + "::Read", "[0,1]")["message"]);
        }

        [Fact]
        public void NetworkStreamTalksToItsPeerAndClosesTheConnection()
        {
            string session = Start();
            System.Net.Sockets.TcpListener peer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            peer.Start();
            int port = ((System.Net.IPEndPoint)peer.LocalEndpoint).Port;
            ManualResetEvent accepted = new ManualResetEvent(false);
            // The peer greets first, then echoes what it gets and waits for the close.
            System.Threading.Tasks.Task<int> echo = System.Threading.Tasks.Task.Run(() =>
            {
                using (System.Net.Sockets.TcpClient client = peer.AcceptTcpClient())
                {
                    accepted.Set();
                    System.Net.Sockets.NetworkStream wire = client.GetStream();
                    wire.Write(new byte[] { 104, 105 }, 0, 2);
                    byte[] buffer = new byte[16];
                    int read = wire.Read(buffer, 0, buffer.Length);
                    wire.Write(buffer, 0, read);
                    wire.ReadTimeout = 5000;
                    // The last read returns 0 when the stream closes, so 200 means two bytes
                    // echoed and then a clean close.
                    return read * 100 + wire.Read(buffer, 0, buffer.Length);
                }
            });
            try
            {
                string stream = (string)Call(session, "mgmt::getJStream", "[\"tcp://127.0.0.1:" + port + "\"]");
                // The stream connects in the background; a write before the connection is up fails.
                Assert.True(accepted.WaitOne(5000));
                Assert.Equal("h", Call(session, stream + "::Read", "[0,1]").ToUTF8());
                Assert.Equal("true", (string)Call(session, stream + "::Write", "[[104,105],1]"));
                // The echo is kept after the greeting, and a long read stops at the end.
                Assert.Equal("ihi", Call(session, stream + "::Read", "[1,5]").ToUTF8());
                Assert.Equal("true", (string)Call(session, stream + "::Close", "[]"));

                Assert.Equal(200, echo.Result);
                Assert.Equal("NetworkStream has already been closed", (string)Call(session, stream + "::Read", "[-1,-1]")["message"]);
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void UserSystemAndLogServicesAnswer()
        {
            string session = Start();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The log file is made in the folder this variable names; the test takes the only file
            // there.
            Environment.SetEnvironmentVariable("W5_REGISTRYDATA_PATH", folder);
            new RenneRa.Logger(session, "LOGFILE", true);

            Assert.Equal(Environment.UserName, (string)Call(session, "USER::getUserName", "[]"));
            Assert.Equal(Environment.OSVersion.ToString(), (string)Call(session, "SYSTEM::getOSVersion", "[]"));
            Assert.True((bool)Call(session, "LOGFILE::message", "[\"line one\"]"));
            Assert.True((bool)Call(session, "LOGFILE::message", "[\"line two\"]"));

            // Each message becomes one line, in the order sent.
            Assert.Equal(new[] { "line one", "line two" }, File.ReadAllLines(Directory.GetFiles(folder)[0]));
        }

        [Fact]
        public void HelpersMatchWildcardsAndCompareVersions()
        {
            WildcardToRegexBuilder builder = new WildcardToRegexBuilder("res/*.json");
            string key;

            Assert.True(builder.isMatch("res/a.json"));
            Assert.False(builder.isMatch("res/a.xml"));
            Assert.True(builder.buildKey("res/a.json", out key));
            Assert.True(new LORSAVAN.Version("1.2.3.4") < new LORSAVAN.Version("1.2.4.0"));
            Assert.Equal("1.2.3.4", new LORSAVAN.Version("1.2.3.4").ToString());
            // A version needs four parts; two parts throw.
            Assert.Throws<ArgumentException>(() => new LORSAVAN.Version("1.2"));
            WildcardToRegexBuilder images = new WildcardToRegexBuilder("*/img/*");
            Assert.True(images.isMatch("theme/img/logo.png"));
            Assert.True(images.buildKey("theme/img/logo.png", out key));
            // Only the last wildcard is filled in from the path; the leading one stays as "*".
            Assert.Equal("*/img/logo.png", key);
        }
    }
}
