/*
 * Contracts for callback-driven sockets: a client connects to a URI, writes bytes synchronously or
 * asynchronously, and reports connection, received data and disconnection through delegate
 * properties, while a server listens and reports each accepted client through onConnect.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LORSAVAN
{
    public delegate void delOnConnect(IFWSocketClient a_client);
    public delegate void delOnData(IFWSocketClient a_client, byte[] a_data, int a_size);
    public delegate void delOnDisconnect(IFWSocketClient a_client);

    public interface IFWSocketClient
    {
        void Connect(string a_uri);
        void Write(byte[] a_buffer, int a_offset, int a_size);
        Task<int> WriteAsync(byte[] buffer, int offset, int size);
        void Close();

        Boolean Connected { get; }

        /// <summary>
        /// Each callback is a settable property holding one delegate, so assigning with = replaces
        /// any earlier handler.
        /// </summary>
        delOnData onData { get; set; }
        delOnConnect onConnect { get; set; }
        delOnDisconnect onDisconnect { get; set; }
    }

    public interface IFWSocketServer
    {
        void Listen(int a_backlog);
        void Close();

        delOnConnect onConnect { get; set; }
    }
}
