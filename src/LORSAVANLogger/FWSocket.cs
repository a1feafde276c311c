/*
 * Wraps a socket client chosen at connect time, so callers send bytes or UTF-8 text and get data
 * and connect callbacks through one object. Connect reads the connection string's scheme to pick a
 * TCP or UDP client, hands it the callbacks stored so far, then opens it. Write and Close forward
 * to that client.
 */
using System;
using System.Text;
using System.Net.Sockets;
using LORSAVAN;

namespace LORSAVANLogger
{
    public class FWSocket : IDisposable
    {
        public FWSocket()
        {
            m_socket = null;
        }

        public FWSocket(IFWSocketClient a_socket)
        {
            m_socket = a_socket;
        }

        public void Connect(string a_uri)
        {
            Uri l_uri = new Uri(a_uri);
            string l_host = l_uri.Host.ToLower();
            string l_scheme = l_uri.Scheme.ToLower();
            int l_port = l_uri.Port;

            // Uri already lowercases the scheme; any other scheme, such as http, throws below
            // before m_socket is replaced.
            if(l_scheme == "tcp")
            {
                m_socket = new FWSocketClientTCP();
            }
            else if(l_scheme == "udp")
            {
                m_socket = new FWSocketClientUDP();
            }
            else
            {
                throw new System.Exception("Invalid Connection String");
            }

            // Null callbacks are skipped, so the new client keeps its own value for them.
            if(m_onData != null)
            {
                m_socket.onData = m_onData;
            }

            if(m_onConnect != null)
            {
                m_socket.onConnect = m_onConnect;
            }

            m_socket.Connect(a_uri);

        }

        /// <summary>
        /// Needs a client from Connect or the second constructor first.
        /// </summary>
        public void Write(byte[] a_buffer, Int32 a_offset, Int32 a_size)
        {
            m_socket.Write(a_buffer, a_offset, a_size);
        }

        public void Write(string a_string)
        {
            // A non-ASCII character can take several bytes, e.g. "é" becomes 2, so the byte count
            // can exceed the string length.
            byte[] l_data = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(a_string);
            Write(l_data, 0, l_data.Length);
        }

        public void Close()
        {
            m_socket.Close();
        }

        public delOnData onData
        {
            get
            {
                if(m_socket != null)
                    return m_socket.onData;
                return m_onData;
            }
            set
            {
                // Kept here for the clients of later Connect calls, and handed to the client that
                // exists.
                m_onData = value;
                if(m_socket != null)
                    m_socket.onData = value;
            }
        }

        public delOnConnect onConnect
        {
            get
            {
                return m_onConnect;
            }
            // Only stored: unlike onData it is not given to an existing client, and reaches one
            // only at the next Connect.
            set
            {
                m_onConnect = value;
            }
        }

        public Boolean Connected
        {
            get
            {
                // False while no client exists.
                return m_socket != null && m_socket.Connected;
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeManaged)
        {
            // Close runs only when a client exists, so disposing an unconnected instance does
            // nothing.
            if(disposeManaged)
            {
                // dispose managed state (managed objects).
                if(m_socket != null)
                {
                    Close();
                }
            }
        }
        #endregion

        private IFWSocketClient m_socket;
        private delOnData m_onData;
        private delOnConnect m_onConnect;
    }

}
