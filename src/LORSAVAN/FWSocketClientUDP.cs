/*
 * Puts a UDP socket behind the IFWSocketClient interface, with a receive loop built from
 * BeginReceive callbacks. Connect connects the datagram socket and calls cb_ConnectHandler
 * directly. That handler allocates the shared receive buffer once, posts the first receive and
 * then raises onConnect. Each completed receive passes the buffer and its byte count to onData and
 * posts the next receive into the same buffer. Writes go to a fixed peer with SendTo when one was
 * given, or through BeginSend on the connected socket otherwise. Close ends the loop by closing
 * the socket and then raises onDisconnect.
 */
using System;
using System.Threading.Tasks;

using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;

// FW5 Socket Components
namespace LORSAVAN
{
    public class FWSocketClientUDP : IFWSocketClient
    {
        private Socket mSocket;
        private delOnData mDataCb;

        private delOnConnect mConnectCb;
        private delOnDisconnect mDisconnectCb;
        private byte[] mBuffer;
        private EndPoint mPeer;

        private static void sEndWriteHandlerTask(IAsyncResult ar)
        {
            // The TaskCompletionSource was created with the socket as its state, which is how this
            // static callback finds the socket.
            TaskCompletionSource<int> tcs = (TaskCompletionSource<int>)ar.AsyncState;
            Socket s = (Socket)tcs.Task.AsyncState;
            try
            {
                int size = s.EndSend(ar);
                // The task result is the byte count EndSend reports; a send error becomes the
                // task's exception instead.
                tcs.TrySetResult(size);
            }
            catch (Exception exp)
            {
                tcs.TrySetException(exp);
            }
        }

        private void cb_RecvHandler(IAsyncResult a)
        {
            try
            {
                int size;
                size = mSocket.EndReceive(a);

                if (mDataCb != null)
                {
                    // Only the first size bytes of mBuffer are valid, and the next receive
                    // overwrites the same array, so a handler must copy any data it keeps.
                    mDataCb(this, mBuffer, size);
                }

                // An empty datagram does not end the loop.
                if(! mSocket.Connected)
                {
                    // Once the socket reports not connected, no further receive is posted and the
                    // loop ends.
                    return;
                }
            }
            catch(ObjectDisposedException)
            {
                // Close disposes the socket, so this is the normal way the loop stops.
                return;
            }
            catch(Exception e)
            {
                // A failed receive, such as an oversized datagram or a reset report, is logged and
                // receiving goes on.
                FWLogger.Logger.Error("UDP:cb_RecvHandler() exception: " + e.Message);
            }

            try
            {
                // Re-arms the loop; if posting fails, the exception is swallowed and receiving
                // stops silently.
                mSocket.BeginReceive(mBuffer, 0, mBuffer.Length, SocketFlags.None, new AsyncCallback(cb_RecvHandler), null);
            }
            catch(Exception)
            {
            }
        }

        private void cb_ConnectHandler(IAsyncResult a)
        {
            try
            {
                mSocket.EndConnect(a);

                if (mBuffer == null)
                {
                    // The buffer is allocated only once and reused by later connects, and a
                    // datagram longer than it makes the receive fail.
                    mBuffer = new byte[1500];
                }

                // The receive is posted before onConnect runs, so onData can fire before the
                // connect handler has finished.
                mSocket.BeginReceive(mBuffer, 0, mBuffer.Length, SocketFlags.None, new AsyncCallback(cb_RecvHandler), null);

                if (mConnectCb != null)
                {
                    mConnectCb(this);
                }
            }
            catch (Exception)
            {
                
            }

        }

        private Task<int> sWriteTaskAsync(Socket socket, byte[] buffer, int offset, int size)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>(socket);
            socket.BeginSend(buffer, offset, size, 0, sEndWriteHandlerTask, tcs);
            return tcs.Task;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWSocketClientUDP()
        {
            // The socket is left unconnected; Connect connects it and starts receiving.
            this.mSocket = new Socket(SocketType.Dgram, ProtocolType.Udp);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWSocketClientUDP(EndPoint a_endPoint)
        {
            this.mSocket = new Socket(SocketType.Dgram, ProtocolType.Udp);
            // Connects synchronously without starting the receive loop, and a later Connect call
            // then throws because the socket is already connected.
            this.mSocket.Connect(a_endPoint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWSocketClientUDP(Socket a_socket)
        {
            // Check for supported protocol
            if(a_socket.SocketType == SocketType.Dgram && a_socket.ProtocolType == ProtocolType.Udp)
            {
                this.mSocket = a_socket;
            }
            else
            {
                throw new Exception("LORSAVAN: Bad/Unsupported socket.");
            }
        }

        /// <summary>
        /// A sender heard on a server's socket: writes go to it from that socket.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWSocketClientUDP(Socket a_socket, EndPoint a_peer)
            : this(a_socket)
        {
            // A non-null peer makes Write use SendTo in place of the connected-socket send.
            mPeer = a_peer;
        }

        public delOnData onData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mDataCb = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mDataCb;
            }
        }

        public delOnConnect onConnect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mConnectCb = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return null;
            }
        }

        public delOnDisconnect onDisconnect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mDisconnectCb = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return null;
            }
        }

        public bool Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.mSocket.Connected;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(string a_uri)
        {
            Uri uri = new Uri(a_uri);
            string host = uri.Host.ToLower();
            string scheme = uri.Scheme.ToLower();
            int port = uri.Port;

            if (!this.mSocket.Connected)
            {
                if(scheme == "udp")
                {
                    // A datagram connect completes at once; Mono runs no callback for it.
                    this.cb_ConnectHandler(this.mSocket.BeginConnect(IPAddress.Parse(host), port, null, null));
                    return;
                }
            }

            // Reached when the socket is already connected or the scheme is not "udp".
            throw new Exception("LORSAVAN: Already/Or Unsupported.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Read()
        {

        }

        public Socket Socket
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.mSocket;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                this.mSocket = value;
            }
        }

        private void cb_WriteHandler(IAsyncResult a)
        {
            try
            {
                // Send failures are swallowed, so a fire-and-forget Write reports no error.
                this.mSocket.EndSend(a);
            }
            catch (Exception)
            { 
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(byte[] a_buffer, int a_offset, int a_size)
        {
            if (mPeer != null)
            {
                // Synchronous, so the datagram has been handed to the socket before Write returns.
                this.mSocket.SendTo(a_buffer, a_offset, a_size, SocketFlags.None, mPeer);
                return;
            }

            // Returns before the send completes, so the caller's buffer is still in use after
            // Write returns.
            this.mSocket.BeginSend(a_buffer, a_offset, a_size, SocketFlags.None, new AsyncCallback(this.cb_WriteHandler), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<int> WriteAsync(byte[] buffer, int offset, int size)
        {
            // Always sends on the connected socket, ignoring mPeer; the task's result is the byte
            // count EndSend reports.
            return sWriteTaskAsync(this.Socket, buffer, offset, size);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            this.mSocket.Close();
            if (mDisconnectCb != null)
            {
                // Raised after the socket is closed, so the handler cannot use the socket to send.
                mDisconnectCb(this);
            }
        }
    }
}
