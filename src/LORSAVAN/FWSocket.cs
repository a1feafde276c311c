/*
 * Gives callers one socket object whose transport is chosen from a URI scheme, and exposes network
 * streams as JSON-RPC services. FWSocket keeps the data and connect handlers itself, so they can
 * be set before any client exists. Connect then builds a TCP or UDP client, copies the handlers
 * onto it and passes it the same URI. Write, Close and Dispose forward to that client.
 * JStreamNetwork is registered once as a prototype, and CreateInstanceOf builds per-stream
 * instances whose Open, Read, Write and Close calls go to the wrapped FWNetworkStream.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using LORSAVANLogger;

namespace LORSAVAN
{
    /*
     * FWSocket is a wrapper over Network Streams for TCP and UDP to provide a common/unified interface 
     * over the IFWSocketClient interface.
    */
    
    public class FWSocket : IDisposable
    {
        /// <summary>
        /// Null until Connect runs or the second constructor supplies a client; Write and Close
        /// need it set.
        /// </summary>
        private IFWSocketClient mSocket;
       
        private delOnData mDataFnn;
        private delOnConnect mConnectFnn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWSocket()
        {
            mSocket = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWSocket(IFWSocketClient a_socket)
        {
            mSocket = a_socket;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(string a_uri)
        {
            Uri uri = new Uri(a_uri);
            string host = uri.Host.ToLower();
            string scheme = uri.Scheme.ToLower();
            int port = uri.Port;

            if (scheme == "tcp")
            {
                mSocket = new FWSocketClientTCP();
            }
            else if (scheme == "udp")
            {
                mSocket = new FWSocketClientUDP();
            }
            else
            {
                // Thrown before mSocket is replaced, so any earlier client stays in place.
                throw new Exception("unsupported scheme");
            }

            // Handlers set before Connect are applied only here, which is why they must be copied
            // before the client's Connect can raise them.
            if (mDataFnn != null)
            {
                mSocket.onData = mDataFnn;
            }

            if (mConnectFnn != null)
            {
                mSocket.onConnect = mConnectFnn;
            }

            mSocket.Connect(a_uri);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(byte[] a_buffer, int a_offset, int a_size)
        {
            mSocket.Write(a_buffer, a_offset, a_size);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(string a_string)
        {
            // The whole string is sent as UTF-8, so the byte count can exceed the character count:
            // "é" becomes 2 bytes.
            byte[] buffer = Encoding.GetEncoding("UTF-8").GetBytes(a_string);
            this.Write(buffer, 0, buffer.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            mSocket.Close();
        }

        public delOnData onData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Stored for the clients of later Connect calls, and handed to the client that
                // exists.
                mDataFnn = value;
                if(mSocket != null)
                {
                    mSocket.onData = value;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Once a client exists, the client's handler is the one reported, not the stored
                // copy.
                if (mSocket != null)
                {
                    return mSocket.onData;
                }
                else
                {
                    return mDataFnn;
                }
            }
        }

        public delOnConnect onConnect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Stored only; it reaches a client at the next Connect, not the current one.
                mConnectFnn = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mConnectFnn;
            }
        }

        public bool Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Reports false when no client has been created yet, instead of failing.
                return (mSocket == null) ? false : mSocket.Connected;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposeManaged)
        {
            // With false, nothing is released; only Dispose() passes true and closes the client.
            if (disposeManaged)
            {
                if (mSocket != null)
                {
                    this.Close();
                }
            }
        }
    }

    /// <summary>
    /// Default namespace "JSTREAM", not registered, instance mode on; subclasses supply the stream
    /// behaviour and the instance factory.
    /// </summary>
    public abstract class JStream : RenneRa.JsonRpcService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JStream(string a_jsonrpcSessionId = "", string a_ns = "JSTREAM", bool a_register = false, bool a_instance = true)
            : base(a_jsonrpcSessionId, a_ns, a_register, a_instance)
        {

        }

        public abstract override RenneRa.JsonRpcService CreateInstanceOf(string a_newNS, params object[] a_params);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Namespace() { return this.localNamespace; }

        public abstract string[] Name();

        public abstract string Open();

        public abstract JBusType.json Read(int a_position, int a_length);

        public abstract string Write(JBusType.json a_data, int a_position);

        public abstract string Close();
    }

    public class JStreamNetwork : JStream
    {
        /// <summary>
        /// Not set by the prototype constructor, so stream calls work only on instances from
        /// CreateInstanceOf.
        /// </summary>
        FWNetworkStream m_network_stream;

        /// <summary>
        /// The prototype that UrlResolver.AddJStream registers; getJStream makes the instances.
        /// </summary>
        public JStreamNetwork(string a_jsonrpcSessionId)
            : base(a_jsonrpcSessionId, "JStreamNetwork")
        {
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JStreamNetwork(string a_jsonrpcSessionId, string a_ns, System.IO.Stream a_stream)
            : base(a_jsonrpcSessionId, a_ns, true, true)
        {
            // Any stream that is not a FWNetworkStream fails this cast with InvalidCastException.
            this.m_network_stream = (FWNetworkStream)a_stream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override RenneRa.JsonRpcService CreateInstanceOf(string a_newNS, params object[] a_params)
        {
            // a_params[0] must be the FWNetworkStream to wrap; the new instance reuses this
            // prototype's session id.
            return new JStreamNetwork(this.sessionId, a_newNS, (System.IO.Stream)(FWNetworkStream)a_params[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string[] Name()
        {
            // The scheme names this stream type answers for.
            return new string[] { "tcp", "udp", "serial", "usb" };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [RenneRa.JsonRpcMethodAttribute("", "")]
        public override string Open()
        {
            this.m_network_stream.OpenStream();
            return "true";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [RenneRa.JsonRpcMethodAttribute("", "")]
        public override JBusType.json Read(int a_position = -1, int a_length = -1)
        {
            // The -1 defaults are passed through unchanged; their meaning is set by ReadStream.
            return this.m_network_stream.ReadStream(a_position, a_length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [RenneRa.JsonRpcMethodAttribute("", "")]
        public override string Write(JBusType.json a_data, int a_position = -1)
        {
            this.m_network_stream.WriteStream(a_data, a_position);
            return "true";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [RenneRa.JsonRpcMethodAttribute("", "")]
        public override string Close()
        {
            // The stream is closed and then disposed, so this instance is not reopened through
            // Open afterwards.
            this.m_network_stream.CloseStream();
            this.m_network_stream.Dispose();

            return "true";
        }
    }
}
