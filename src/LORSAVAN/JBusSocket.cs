/*
 * Runs a small TCP listener that answers each incoming connection with a hand-built HTTP-style
 * reply. Every accepted socket is handed to Http on its own Task. Http reads the request in chunks
 * of up to 512 bytes and picks a reply by matching substrings in the accumulated text. A request
 * carrying Content-Length has its JSON body, taken from the first "{" to the last "}", passed to
 * Process, which either answers at once or queues it with the JSON-RPC processor and replies from
 * that completion callback. Other requests get a fixed string, or the local IP fetched once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Threading.Tasks;
using System.Diagnostics;

using System.Net.Sockets;

using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using System.Security.Cryptography;

using JBusType;
using JBusCore;

namespace LORSAVAN
{
    #region JBusSocket Class
    public class JBusSocket : RenneRa.JsonRpcService
    {
        private Windows.Networking.Sockets.StreamSocketListener _listener;
        private List<Windows.Networking.Sockets.StreamSocket> _socketClient;

        private String _sessionId;
        private RenneRa.Handler _handler;

        private String _ipAddress;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public JBusSocket(String a_jsonrpcSessionId = "", String a_ns = "SOCKET") 
            : base(a_jsonrpcSessionId, a_ns,true)
        {
            _listener = new Windows.Networking.Sockets.StreamSocketListener();
            _socketClient = new List<Windows.Networking.Sockets.StreamSocket>();
            _ipAddress = "";

            _sessionId = a_jsonrpcSessionId;
            _handler = RenneRa.Handler.GetSessionHandler(_sessionId);

            // The local IP is resolved once here and reused as the reply body in Http's fallback
            // branch.
            _ipAddress = (string)_handler.JCall(TYPE.SAPI.H168_GetLocalIp,new object[] { SOCKET.PROTOCOL.TCP, ADDONS.SOCKET.PORT});

            // Init is async void, so the constructor returns before the listener has finished
            // binding to the port.
            Init();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        async void Init()
        {
            // Each connection is processed on a separate task, so a slow client does not hold up
            // the listener's event.
            _listener.ConnectionReceived += (s, e) =>
            {
                Task task = new Task((Object obj) =>
                {
                    Http(e.Socket);
                }, "task");
                task.Start();
            };
            await _listener.BindServiceNameAsync(ADDONS.SOCKET.PORT);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        async void Process(Windows.Networking.Sockets.StreamSocket a_socket, String a_jsonRpc)
        {
            Windows.Storage.Streams.DataWriter dw = new Windows.Storage.Streams.DataWriter(a_socket.OutputStream);

            // Runs when the JSON-RPC processor finishes. It writes a status line and blank line,
            // then the result JSON. StoreAsync must complete before FlushAsync, and the socket is
            // disposed only after both, so the reply is sent before the connection closes.
            AsyncCallback callback_socketaccepted = async delegate(IAsyncResult a)
            {
                String json = ((RenneRa.JsonRpcStateAsync)a).Result;
                String line = "";

                line = "HTTP/1.1 200 OK\r\n\r\n";
                dw.WriteString(line);

                line = json;
                dw.WriteString(line);

                Task<uint> t = dw.StoreAsync().AsTask<uint>();
                await t;

                Task<Boolean> f = dw.FlushAsync().AsTask<Boolean>();
                await f;
                a_socket.Dispose();
            };

            {
                JBusType.json jobj = new JBusType.json();
                // If parsing throws, jobj stays a fresh empty object with id set to 0, so
                // malformed input takes the direct-reply branch below.
                try
                {
                    jobj = JBusType.json.parse(a_jsonRpc);
                }
                catch (Exception e)
                {
                    jobj["id"] = 0;
                }

                // An id of 0, explicit or from a parse failure, is answered with a fixed "socket
                // is opened" body and never reaches the RPC processor.
                if ((int)jobj["id"] == 0)
                {
                    String line = "";
                    line = "HTTP/1.1 200 OK\r\n\r\n";
                    dw.WriteString(line);

                    line = "socket is opened";
                    dw.WriteString(line);

                    Task<uint> t = dw.StoreAsync().AsTask<uint>();
                    await t;

                    Task<Boolean> f = dw.FlushAsync().AsTask<Boolean>();
                    await f;

                    a_socket.Dispose();
                }
                else
                {

                    RenneRa.JsonRpcStateAsync asyncResult = new RenneRa.JsonRpcStateAsync(callback_socketaccepted, null);
                    asyncResult.JsonRpc = a_jsonRpc;
                    // This call does not write a reply itself, so the socket stays open until the
                    // callback above disposes it.
                    RenneRa.JsonRpcProcessor.Process(_sessionId, asyncResult, null);
                }
                
            }
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        async void Http(Windows.Networking.Sockets.StreamSocket socket)
        {
            Windows.Storage.Streams.DataReader input = new Windows.Storage.Streams.DataReader(socket.InputStream);

            // With Partial, LoadAsync may complete with fewer than 512 bytes, so size is the count
            // actually available.
            input.InputStreamOptions = Windows.Storage.Streams.InputStreamOptions.Partial;

            Task<uint> taskLoad = input.LoadAsync(512).AsTask<uint>();
            await taskLoad;

            uint size = taskLoad.Result;
            String headString = "";

            if(size > 0)
            {
                
                try
                {
                    // A decode failure is swallowed and leaves headString empty, so none of the
                    // branches below will match on content.
                    headString = input.ReadString(size);
                }
                catch(Exception e)
                {

                }

                string strResult = "";

                bool closeSocket = true;

                if (headString.Contains("Content-Length:"))
                {

                    // Up to 1000 further reads are attempted while waiting for both braces of the
                    // body to arrive.
                    int iBraceS = -1 , iBraceE = -1 , iWait = 1000;

                    for (; iWait > 0; --iWait)
                    {
                        iBraceS = headString.IndexOf(@"{");
                        iBraceE = headString.LastIndexOf(@"}");

                        // Both indexes must be above 0, so a brace at position 0 does not count.
                        // Example: "POST / HTTP/1.1\r\nContent-Length: 9\r\n\r\n{\"id\":1}" finds
                        // "{" after the headers and "}" as the last character.
                        if (iBraceS > 0 && iBraceE > 0) break;

                        Task<uint> taskLoad2 = input.LoadAsync(512).AsTask<uint>();
                        await taskLoad2;

                        uint size2 = taskLoad2.Result;

                        String temp = "";

                        try
                        {
                            temp = input.ReadString(size2);
                            headString = headString + temp;
                        }
                        catch (Exception e)
                        {

                        }
                    }
                 
                    if (iBraceS > 0 && iBraceE > 0)
                    {
                        // The substring runs from the first "{" to the last "}" inclusive, so it
                        // includes any nested objects.
                        String jString = headString.Substring(iBraceS, (iBraceE - iBraceS) + 1);

                        // Process now owns the socket and closes it after replying, so Http must
                        // not dispose it.
                        closeSocket = false;

                        Process(socket, jString);
                        return;
                    }
                    else
                    {
                        // If the braces never arrive within the retry limit, only a status line is
                        // sent back.
                        strResult += "HTTP/1.1 200 OK\r\n";
                    }
                    
                }
                else if (headString.Contains("GET /STATUS.JSON"))
                {
                    // This branch sends a fixed JSON status body with no HTTP status line in front
                    // of it.
                    strResult += "{ \"errno\" : 0, \"error\" : \"\" }";
                    strResult += "\r\n";
                }
                else if (headString.Contains("SessionCookie"))
                {
                    strResult = "HTTP/1.1 200 OK\r\n";
                }
                else
                {

                    // Up to 50 extra reads are made looking for "GET / HTTP"; the reply below is
                    // written whether or not it is found.
                    int iNameSpaceS = -1,  iWait = 50;

                    for (; iWait > 0; --iWait)
                    {
                        iNameSpaceS = headString.IndexOf("GET / HTTP");
                        if (iNameSpaceS >= 0) break;

                        Task<uint> taskLoad3 = input.LoadAsync(512).AsTask<uint>();
                        await taskLoad3;

                        uint size3 = taskLoad3.Result;

                        String temp3 = "";

                        try
                        {
                            temp3 = input.ReadString(size3);
                            headString = headString + temp3;
                        }
                        catch (Exception e)
                        {

                        }
                    }

                    // The reply is a line break followed by the local IP resolved in the
                    // constructor.
                    strResult += "\r\n";
                    strResult += _ipAddress;
                }

                Windows.Storage.Streams.DataWriter output = new Windows.Storage.Streams.DataWriter(socket.OutputStream);

                output.WriteString(strResult);

                Task<uint> taskStore = output.StoreAsync().AsTask<uint>();
                await taskStore;

                Task<Boolean> taskFlush = output.FlushAsync().AsTask<Boolean>();
                await taskFlush;

                // closeSocket is still true at this point, because the only path that clears it
                // returns early.
                if(closeSocket) socket.Dispose();
            }
        }
    }
    #endregion

}
