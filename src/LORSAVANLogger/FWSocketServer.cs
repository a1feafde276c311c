/*
 * Provides TCP and UDP servers plus a TCP client, each reporting connections and received bytes
 * through the delegates onConnect, onData and onDisconnect. FWSocketServer picks the TCP or UDP
 * server from the scheme of a URI. The TCP server wraps each accepted socket in an
 * FWSocketClientTCP, while the UDP server keeps one FWSocketClientUDP per sender endpoint and
 * feeds it datagrams from a shared buffer. Each side keeps one asynchronous accept or receive
 * pending and posts the next one from its completion callback. onConnect must therefore be set
 * before Listen to see the first connection. Failures are written to FWLogger.Logger.Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using FWLogger;
using JBusType;
using LORSAVAN;


namespace LORSAVANLogger
{
    /// <summary>
    /// Derives from Socket, so Bind, Listen and the Begin/End accept calls act on this object
    /// directly.
    /// </summary>
    public class FWSocketServerTCP : System.Net.Sockets.Socket, IFWSocketServer
    {
        private System.Net.IPEndPoint m_endPoint;
        private delOnConnect m_onConnect;

        public FWSocketServerTCP(String a_address, int a_port)
            : base(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
        {
            m_endPoint = new IPEndPoint(IPAddress.Parse(a_address), a_port);
            // Set before Bind in Listen, since the option affects binding.
            this.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
        }

        /// <summary>
        /// Keeps one accept pending by posting the next BeginAccept after onConnect returns. A
        /// failed accept or handler is logged and the loop goes on; Close ends it.
        /// </summary>
        private void OnConnect_Internal(System.IAsyncResult ar)
        {
            try
            {
                System.Net.Sockets.Socket sock = this.EndAccept(ar);
                FWSocketClientTCP wsock = new FWSocketClientTCP(sock);
                // If no handler is set when a connection arrives, the wrapped client is created
                // but handed to no one.
                if (m_onConnect != null) { m_onConnect(wsock); }
            }
            catch (ObjectDisposedException) { return; }
            catch (Exception e) { FWLogger.Logger.Error(new json("TCP:OnConnect_Internal() exception: " + e.Message)); }
            // Posted after the handler returns, so a slow onConnect delays the next accept. A
            // failure here, for example after Close, leaves no accept pending.
            try { this.BeginAccept(OnConnect_Internal, null); } catch (Exception e) { }
        }

        /// <summary>
        /// Bind and the socket's own Listen must come before BeginAccept; base.Listen is needed
        /// because this method hides the inherited one.
        /// </summary>
        public void Listen(int a_backlog)
        {
            this.Bind(m_endPoint);
            base.Listen(a_backlog);
            this.BeginAccept(OnConnect_Internal, null);
        }

        /// <summary>
        /// Completes with a single accepted client or with the accept error. It neither binds nor
        /// listens, so the socket must already be listening. The server is recovered from the
        /// task's AsyncState.
        /// </summary>
        private Task<IFWSocketClient> ListenAsync(int a_backlog)
        {
            TaskCompletionSource<IFWSocketClient> tcs = new TaskCompletionSource<IFWSocketClient>(this);
            this.BeginAccept(iar =>
            {
                var t = (TaskCompletionSource<IFWSocketClient>)iar.AsyncState;
                var server = (System.Net.Sockets.Socket)t.Task.AsyncState;
                try
                {
                    t.TrySetResult(new FWSocketClientTCP(server.EndAccept(iar)));
                }
                catch (Exception e) { t.TrySetException(e); }
            }, tcs);
            return tcs.Task;
        }

        public void Close()
        {
            base.Close();
        }

        /// <summary>
        /// The getter returns null whatever was set; only the setter stores the handler.
        /// </summary>
        public delOnConnect onConnect
        {
            get { return null; }
            set
            {
                m_onConnect = value;
            }
        }
    }



    /// <summary>
    /// UDP has no accept step, so a "connection" is created the first time a datagram arrives from
    /// a new endpoint.
    /// </summary>
    public class FWSocketServerUDP : System.Net.Sockets.Socket, IFWSocketServer
    {
        private System.Net.IPEndPoint m_endPoint;
        private delOnConnect m_onConnect;
        /// <summary>
        /// Keyed by sender endpoint; entries are added and never removed in this class.
        /// </summary>
        System.Collections.Generic.Dictionary<EndPoint, FWSocketClientUDP> m_connectionMap
            = new System.Collections.Generic.Dictionary<EndPoint, FWSocketClientUDP>();
        /// <summary>
        /// One buffer serves every datagram. The next receive is posted only after onData returns,
        /// so a handler must copy the bytes it keeps before returning.
        /// </summary>
        byte[] m_data = new byte[1500];
        public FWSocketServerUDP(String a_address, int a_port)
            : base(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp)
        {
            m_endPoint = new IPEndPoint(IPAddress.Parse(a_address), a_port);
        }

        private void OnReceive_Internal(System.IAsyncResult ar)
        {
            try
            {
                // A fresh endpoint receives the sender address from EndReceiveFrom.
                System.Net.EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

                int size = this.EndReceiveFrom(ar, ref endPoint);
                FWSocketClientUDP client = null;
                if (!m_connectionMap.ContainsKey(endPoint))
                {
                    // onConnect runs before the first onData, so a handler that sets client.onData
                    // here also gets the first datagram.
                    // The sender is answered from this socket, the address it sent to.
                    client = new FWSocketClientUDP(this, endPoint);
                    m_connectionMap[endPoint] = client;
                    if (m_onConnect != null)
                    {
                        m_onConnect(client);
                    }
                }
                else
                {
                    client = m_connectionMap[endPoint];
                }
                if (client.onData != null) { client.onData(client, m_data, size); }
            }
            catch (ObjectDisposedException) { return; }
            catch (Exception e) { FWLogger.Logger.Error(new json("UDP:OnReceive_Internal() exception: " + e.Message)); }
            // Receiving goes on after a zero-length datagram or a failed receive or handler, until
            // Close. Only one receive is pending at a time, so map access here is never concurrent.
            System.Net.EndPoint anySender = new IPEndPoint(IPAddress.Any, 0);
            try { this.BeginReceiveFrom(m_data, 0, m_data.Length, SocketFlags.None, ref anySender, OnReceive_Internal, anySender); } catch (Exception e) { }
        }

        private static long ToInt(string addr)
        {
            byte[] bytes = IPAddress.Parse(addr).GetAddressBytes();
            return (uint)IPAddress.NetworkToHostOrder(
              BitConverter.ToInt32(bytes, 0));
        }

        private static bool isV4Multicast(string a_addr)
        {
            var ln = ToInt(a_addr);
            return (ln >= 0xE0000000 && ln <= 0xefffffff);
        }

        public void Listen(int a_backlog)
        {
            // Errors from the options, Bind or the group join are logged and thrown on to the
            // caller.
            try
            {
                this.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPAddress mult = null;
                // For a multicast address, the socket binds to the wildcard address on the same
                // port and then joins the group.
                if ((m_endPoint.Address.AddressFamily == AddressFamily.InterNetwork
                        && isV4Multicast(m_endPoint.Address.ToString())) 
                        || (m_endPoint.Address.AddressFamily == AddressFamily.InterNetworkV6 && m_endPoint.Address.IsIPv6Multicast))
                {
                    mult = m_endPoint.Address;
                    // This overwrites the stored endpoint, so a later Listen on the same object
                    // sees IPAddress.Any and joins no group.
                    m_endPoint.Address = IPAddress.Any;
                }          

                this.Bind(m_endPoint);

                System.Net.EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

                if (mult != null)
                {
                    // The group is joined on the interface chosen by the system; a TTL of 1 keeps
                    // multicast this socket sends on the local subnet.
                    MulticastOption mcastOption = new MulticastOption(mult, IPAddress.Any);
                    this.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mcastOption);
                    this.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                }

                // Starts the receive loop that OnReceive_Internal keeps going.
                this.BeginReceiveFrom(m_data, 0, m_data.Length, SocketFlags.None, ref endPoint, OnReceive_Internal, endPoint);
            }
            catch (Exception e)
            {
                FWLogger.Logger.Error(new json("UDP:Listen() exception: " + e.Message));
                throw;
            }
        }

        public void Close()
        {
            base.Close();
        }

        public delOnConnect onConnect
        {
            get { return null; }
            set
            {
                m_onConnect = value;
            }
        }
    }


    /// <summary>
    /// Holds either server type behind IFWSocketServer and forwards Listen, Close and onConnect to
    /// it.
    /// </summary>
    public class FWSocketServer
    {
        IFWSocketServer m_socketServer;

        public FWSocketServer( string a_uri )
        {
           Uri uri = new Uri(a_uri);
            string host = uri.Host.ToLower();
            string scheme = uri.Scheme.ToLower();
            int port = uri.Port;

            if (scheme == "tcp")
            {
                m_socketServer = new FWSocketServerTCP(host, port);
            }
            else if (scheme == "udp")
            {
                m_socketServer = new FWSocketServerUDP(host, port);
            }
            else
            {
                // Any scheme other than tcp or udp is rejected before a socket is created.
                throw new Exception( "Invalid Connection String" );
            }
        }

        /// <summary>
        /// For UDP, the backlog value has no role in the shown code.
        /// </summary>
        public void Listen(int a_backlog = 100)
        {
            m_socketServer.Listen(a_backlog);
        }

        public void Close()
        {
            m_socketServer.Close();
        }

        public delOnConnect onConnect
        {
            get { return m_socketServer.onConnect; }
            set
            {
                m_socketServer.onConnect = value;
            }
        }
    }


    /// <summary>
    /// Wraps one TCP socket, either created here for Connect or taken from the server's accept. At
    /// most one receive into m_data and one Write send are in flight at a time.
    /// </summary>
    public class FWSocketClientTCP : IFWSocketClient
    {
        private System.Net.Sockets.Socket m_socket;
        /// <summary>
        /// Count 1: Write takes it and OnSend_Internal, or Write's own failure path, gives it back,
        /// so Writes are serialised.
        /// </summary>
        private System.Threading.SemaphoreSlim m_sendSem
            = new SemaphoreSlim(1);
        private delOnData m_onData;
        private delOnConnect m_onConnect;
        private delOnDisconnect m_onDisconnect;
        /// <summary>
        /// True while a BeginReceive into m_data is pending; it keeps BeginReceive from posting a
        /// second one.
        /// </summary>
        private bool m_rActive = false;
        private byte[] m_data = null;

        public FWSocketClientTCP()
        {
            m_socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        }

        public FWSocketClientTCP(System.Net.Sockets.Socket a_socket)
        {
            if (a_socket.SocketType == System.Net.Sockets.SocketType.Stream
                && a_socket.ProtocolType == System.Net.Sockets.ProtocolType.Tcp)
            {
                m_socket = a_socket;
            }
            else
            {
                throw new Exception("Invalid Socket Type");
            }
        }

        private void OnData_Internal(System.IAsyncResult ar)
        {
            try
            {
                FWLogger.Logger.Debug(new json("OnData_Internal()" ));
                int size = m_socket.EndReceive(ar);
                // onData also receives size 0 when the peer shuts down, just before Close runs.
                if (m_onData != null) { m_onData(this, m_data, size); }
                // Cleared only after the handler returns, so setting onData inside the handler
                // cannot start a second receive into the buffer being read.
                m_rActive = false;
                if (size > 0) { BeginReceive(); }
                else
                {
                    // A zero-byte receive is logged and closes the client, which triggers
                    // onDisconnect.
                    FWLogger.Logger.Error(new json("TCP:OnData_Internal() closing"));
                    Close();
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                FWLogger.Logger.Error(new json("TCP:OnData_Internal() SocketException: " + e.ErrorCode.ToString()));
                Close();
            }
            catch (Exception e)
            {
                FWLogger.Logger.Error(new json("TCP:OnData_Internal() exception: " + e.Message));
                Close();
            }
        }

        private void OnConnect_Internal(System.IAsyncResult ar)
        {
            try
            {
                // A failed connect is logged and closes the client, which calls onDisconnect;
                // onConnect is not called.
                m_socket.EndConnect(ar);
                if (m_onConnect != null) { m_onConnect(this); }
                // Receiving starts here even if onData is still null, in which case received bytes
                // are discarded.
                BeginReceive();
            }
            catch (Exception e)
            {
                FWLogger.Logger.Error(new json("TCP:OnConnect_Internal() exception: " + e.Message));
                Close();
            }
        }

        /// <summary>
        /// Only tcp URIs on an unconnected socket are accepted; completion runs OnConnect_Internal.
        /// </summary>
        public void Connect(string a_uri)
        {
            Uri uri = new Uri(a_uri);
            string host = uri.Host.ToLower();
            string scheme = uri.Scheme.ToLower();
            int port = uri.Port;

            if (m_socket.Connected == false && scheme == "tcp")
            {
                m_socket.BeginConnect(IPAddress.Parse(host), port, OnConnect_Internal, null);
            }
            else
            {
                throw new Exception("Invalid Socket State");
            }
        }

        /// <summary>
        /// The buffer is allocated once and reused for every receive.
        /// </summary>
        private void BeginReceive()
        {
           if (m_data == null) {m_data = new byte[1500];};

            // Does nothing unless connected, so setting onData before Connect has completed leaves
            // receiving to OnConnect_Internal.
            if (m_rActive == false && m_socket.Connected == true)
            {
                m_rActive = true;
                try
                {
                    m_socket.BeginReceive(m_data, 0, m_data.Length, SocketFlags.None, OnData_Internal, null);
                }
                catch (Exception e)
                {
                    // Clearing the flag lets a later call try again; the exception itself is
                    // dropped.
                    m_rActive = false;
                }
            }
        }

        //
        // Asynchronous call of End Send. On return u release the send semaphore.
        private void OnSend_Internal(System.IAsyncResult ar)
        {
            try
            {
                try
                {
                    m_socket.EndSend(ar);
                }
                catch (Exception e)
                {
                    FWLogger.Logger.Error(new json("OnSend_Internal() exception: " + e.Message), "", "OnSend_Internal");
                }
            }
            finally
            {
                m_sendSem.Release();
            }
        }

        //
        // Blocking write call. May block if there are pending sends.
        // If the write fails a socket handler will close the connection
        public void Write(byte[] a_buffer, int a_offset, int a_size)
        {
            // Blocks while the previous Write's send is still pending.
            m_sendSem.Wait();
            try
            {
                m_socket.BeginSend(a_buffer, a_offset, a_size, SocketFlags.None, OnSend_Internal, null);
            }
            catch (Exception e)
            {
                FWLogger.Logger.Error(new json("socket error: " + e.Message), "", "Write");
                // Close runs before Release, so a blocked Write then proceeds against a closed
                // socket.
                Close();
                m_sendSem.Release();
            }
        }

        //
        // Asynchronous read routine. Returns a task that will allow you to await
        public Task<int> ReadAsync(byte[] buffer, int offset, int size)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>(m_socket);
            m_socket.BeginReceive(buffer, offset, size, System.Net.Sockets.SocketFlags.None, iar =>
                    {
                        var t = (TaskCompletionSource<int>)iar.AsyncState;
                        var sock = (System.Net.Sockets.Socket)t.Task.AsyncState;
                        try { t.TrySetResult(sock.EndReceive(iar)); }
                        catch (Exception e) { t.TrySetException(e); }
                    }, tcs);
            return tcs.Task;
        }

        public Task<int> WriteAsync(byte[] buffer, int offset, int size)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>(m_socket);
            m_socket.BeginSend(buffer, offset, size, System.Net.Sockets.SocketFlags.None, iar =>
                    {
                        var t = (TaskCompletionSource<int>)iar.AsyncState;
                        var sock = (System.Net.Sockets.Socket)t.Task.AsyncState;
                        try { t.TrySetResult(sock.EndSend(iar)); }
                        catch (Exception e) { t.TrySetException(e); }
                    }, tcs);
            return tcs.Task;
        }

        /// <summary>
        /// Invokes onDisconnect on every call, including repeated ones.
        /// </summary>
        public void Close()
        {
            m_socket.Close();
            if (m_onDisconnect != null) { m_onDisconnect(this); }
        }

        #region Get/Set Methods
        /// <summary>
        /// Setting a non-null handler on an already connected client, such as one from the server's
        /// accept, starts receiving.
        /// </summary>
        public delOnData onData
        {
            get { return m_onData; }
            set
            {
                m_onData = value;
                if (value != null)
                {
                    BeginReceive();
                }
            }
        }

        public delOnConnect onConnect
        {
            get { return null; }
            set
            {
                m_onConnect = value;
            }
        }

        /// <summary>
        /// The getter returns null; the handler is only stored.
        /// </summary>
        public delOnDisconnect onDisconnect
        {
            get { return null; }
            set { m_onDisconnect = value; }
        }

        public Boolean Connected
        {
            get { return m_socket.Connected; }
        }
        #endregion
    }
}
