using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LORSAVAN;
using LORSAVANLogger;
using Xunit;

namespace Backend.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogsToTheConfiguredFileThroughTheLevelMask()
        {
            // A fresh file name keeps runs from reading each other's output.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            string mask = ((int)(FWLogger.LogLevel.Info | FWLogger.LogLevel.Error)).ToString();
            // Backslashes are doubled because the path sits inside a JSON string literal.
            FWLogger.Logger.SetConfig("{\"loglevel\":" + mask + ",\"logoutput\":[{\"type\":\"file\",\"params\":{\"filename\":\"" + file.Replace("\\", "\\\\") + "\"}}]}");
            try
            {
                FWLogger.Logger.Info("info-entry", "mod");
                FWLogger.Logger.Debug("debug-entry");
                FWLogger.Logger.Error("error-entry");

                string text = File.ReadAllText(file);
                Assert.Contains("\"message\":\"info-entry\"", text);
                Assert.Contains("\"level\":4", text);
                Assert.Contains("\"module\":\"mod\"", text);
                Assert.Contains("error-entry", text);
                Assert.DoesNotContain("debug-entry", text);
                Assert.Equal(4 | 32, FWLogger.Logger.GetCurrentLogLevel());
            }
            finally
            {
                // The logger is static and shared by every test. It is closed before Delete so it
                // no longer holds the file.
                FWLogger.Logger.Close();
                File.Delete(file);
            }
        }

        [Fact]
        public void AnOutputThatCannotBeOpenedIsRefused()
        {
            // The GUID directory is never created, so the file cannot be opened.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.log");

            Exception e = Assert.ThrowsAny<Exception>(() => FWLogger.Logger.SetConfig("{\"logoutput\":[{\"type\":\"file\",\"params\":{\"filename\":\"" + file + "\"}}]}"));

            Assert.Equal("Can't create/open logger file", e.Message);
        }
    }

    public class SocketTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a port. The socket is released before the port is
        /// returned.
        /// </summary>
        private static int FreePort(SocketType a_type, ProtocolType a_protocol)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, a_type, a_protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Handlers run on socket threads, so every append and every read of the builder holds its
        /// lock.
        /// </summary>
        private static delOnData Collect(StringBuilder a_into, ManualResetEvent a_done)
        {
            return (client, data, size) =>
            {
                lock (a_into)
                {
                    a_into.Append(Encoding.UTF8.GetString(data, 0, size));
                }

                a_done.Set();
            };
        }

        [Fact]
        public void TcpServerAndClientExchangeDataBothWays()
        {
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            StringBuilder atServer = new StringBuilder(), atClient = new StringBuilder();
            ManualResetEvent serverGot = new ManualResetEvent(false), clientGot = new ManualResetEvent(false), connected = new ManualResetEvent(false);
            FWSocketServer server = new FWSocketServer("tcp://127.0.0.1:" + port);
            server.onConnect = client => client.onData = (c, data, size) =>
            {
                Collect(atServer, serverGot)(c, data, size);
                // Only a call that carries data gets a reply.
                if (size > 0)
                {
                    c.Write(Encoding.UTF8.GetBytes("pong"), 0, 4);
                }
            };
            server.Listen();
            LORSAVANLogger.FWSocket socket = new LORSAVANLogger.FWSocket();
            socket.onConnect = client => connected.Set();
            try
            {
                socket.Connect("tcp://127.0.0.1:" + port);
                // The data handler is set after Connect. The second round checks it survives a
                // reconnect.
                socket.onData = Collect(atClient, clientGot);
                Assert.True(connected.WaitOne(5000));
                socket.Write("ping");

                Assert.True(serverGot.WaitOne(5000) && clientGot.WaitOne(5000));
                Assert.Equal("ping", atServer.ToString());
                Assert.Equal("pong", atClient.ToString());
                Assert.True(socket.Connected);

                // A new connection keeps the data handler that was set after the first.
                socket.Close();
                // Without Reset, the wait would pass on the first connection's signal.
                connected.Reset();
                socket.Connect("tcp://127.0.0.1:" + port);
                Assert.True(connected.WaitOne(5000));
                socket.Write("ping");
                // serverGot and clientGot stay set from the first round, so arrival is polled on
                // the text instead.
                Assert.True(SpinWait.SpinUntil(() => { lock (atClient) { return atClient.ToString() == "pongpong"; } }, 5000));
            }
            finally
            {
                socket.Close();
                server.Close();
            }

            // Connected must read false once the socket is closed.
            Assert.False(socket.Connected);
        }

        [Fact]
        public void UdpServerAndClientExchangeDataBothWays()
        {
            int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            StringBuilder atServer = new StringBuilder(), atClient = new StringBuilder();
            ManualResetEvent serverGot = new ManualResetEvent(false), clientGot = new ManualResetEvent(false);
            FWSocketServerUDP server = new FWSocketServerUDP("127.0.0.1", port);
            server.onConnect = client =>
            {
                client.onData = (c, data, size) =>
                {
                    Collect(atServer, serverGot)(c, data, size);
                    if (size == 0)
                    {
                        throw new InvalidOperationException("empty");
                    }
                };
                // The server answers "pong", an empty datagram, then "!". The client must end with
                // "pong!".
                client.Write(Encoding.UTF8.GetBytes("pong"), 0, 4);
                // An empty datagram to the client does not stop it receiving either.
                client.Write(new byte[0], 0, 0);
                client.Write(Encoding.UTF8.GetBytes("!"), 0, 1);
            };
            server.Listen(100);
            FWSocketClientUDP udp = new FWSocketClientUDP();
            ManualResetEvent connected = new ManualResetEvent(false);
            // Handlers are set before Connect so the first signals are not missed.
            udp.onData = Collect(atClient, clientGot);
            udp.onConnect = client => connected.Set();
            LORSAVANLogger.FWSocket socket = new LORSAVANLogger.FWSocket(udp);
            try
            {
                udp.Connect("udp://127.0.0.1:" + port);
                Assert.True(connected.WaitOne(5000) && socket.Connected);
                socket.Write("ping");

                Assert.True(serverGot.WaitOne(5000));
                Assert.Equal("ping", atServer.ToString());
                Assert.True(SpinWait.SpinUntil(() => { lock (atClient) { return atClient.ToString() == "pong!"; } }, 5000));

                // An empty datagram whose handler throws does not stop the server receiving.
                udp.Write(new byte[0], 0, 0);
                // Offset 1 and count 2 of "[ok]" send "ok", so the server's total becomes
                // "pingok".
                udp.Write(Encoding.UTF8.GetBytes("[ok]"), 1, 2);
                Assert.True(SpinWait.SpinUntil(() => { lock (atServer) { return atServer.ToString() == "pingok"; } }, 5000));
            }
            finally
            {
                socket.Close();
                server.Close();
            }
        }

        [Fact]
        public void BadConnectionStringsAndClosedClientsAreRefused()
        {
            // Only tcp and udp schemes are taken. Text that is no URI fails earlier, in Uri
            // parsing.
            Assert.Equal("Invalid Connection String", Assert.ThrowsAny<Exception>(() => new FWSocketServer("http://127.0.0.1:80")).Message);
            Assert.Equal("Invalid Connection String", Assert.ThrowsAny<Exception>(() => new LORSAVANLogger.FWSocket().Connect("ftp://127.0.0.1:21")).Message);
            Assert.Throws<UriFormatException>(() => new LORSAVANLogger.FWSocket().Connect("not a uri"));

            FWSocketClientTCP closed = new FWSocketClientTCP();
            closed.Close();
            // A closed client cannot be connected again.
            Assert.ThrowsAny<Exception>(() => closed.Connect("tcp://127.0.0.1:1"));
            // The exact type Exception is required here, not a subclass.
            Assert.Throws<Exception>(() => new FWSocketClientTCP().Connect("udp://127.0.0.1:1"));

            // A refused connection closes the client; a second bind is refused to the listener.
            ManualResetEvent gone = new ManualResetEvent(false);
            FWSocketClientTCP refused = new FWSocketClientTCP();
            refused.onDisconnect = client => gone.Set();
            // Nothing listens on the freed port. Connect returns without throwing, and the failure
            // shows only through onDisconnect.
            refused.Connect("tcp://127.0.0.1:" + FreePort(SocketType.Stream, ProtocolType.Tcp));
            Assert.True(gone.WaitOne(5000));
            using (FWSocketServerUDP bound = new FWSocketServerUDP("127.0.0.1", FreePort(SocketType.Dgram, ProtocolType.Udp)))
            {
                bound.Listen(100);
                Assert.ThrowsAny<Exception>(() => bound.Listen(100));
            }
        }

        [Fact]
        public void TcpServerAcceptsOnAfterAFailedHandler()
        {
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            int accepted = 0;
            FWSocketServer server = new FWSocketServer("tcp://127.0.0.1:" + port);
            server.onConnect = client =>
            {
                Interlocked.Increment(ref accepted);
                // Every handler call throws. The count reaching 2 shows accepting goes on after a
                // failed handler.
                throw new InvalidOperationException("handler");
            };
            server.Listen();
            try
            {
                new FWSocketClientTCP().Connect("tcp://127.0.0.1:" + port);
                Assert.True(SpinWait.SpinUntil(() => accepted == 1, 5000));
                new FWSocketClientTCP().Connect("tcp://127.0.0.1:" + port);
                Assert.True(SpinWait.SpinUntil(() => accepted == 2, 5000));
            }
            finally
            {
                server.Close();
            }
        }
    }
}
