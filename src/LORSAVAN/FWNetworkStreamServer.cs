/*
 * Listens on a socket endpoint and relays traffic between connected clients and the session bus.
 * Each connecting client gets a numeric id. Data it sends is posted to js.socket.onReceive as an
 * object carrying that id and the bytes. A later WriteStream with the same id sends one reply and
 * forgets the client. The constructor starts listening at once.
 */
using System;
using System.Text;
using System.Collections.Generic;
using RenneRa;
using System.Runtime.CompilerServices;
using LORSAVANLogger;
using JBusType;

namespace LORSAVAN
{
	public class FWNetworkStreamServer : FWNetworkStream
	{
		private FWSocketServer server;

		private Dictionary<int, IFWSocketClient> clients = new Dictionary<int, IFWSocketClient>();

		private int nextId;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FWNetworkStreamServer(Uri a_uri, UrlResolver.ResolveOptions a_opt, string a_sessionId) : base(a_uri, a_opt, a_sessionId)
		{
			OpenStream();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		// Starts the server
		public void OpenStream()
		{
			// The constructor's call succeeds because the base constructor leaves the stream
			// closed, and a second call throws.
			if (Closed)
			{
				server = new FWSocketServer(protocol + "://" + host + ":" + port);
				server.onConnect = OnClientConnect;

				server.Listen(100);

				base.OpenStream();
			}
			else
			{
				throw new JsonRpcException(-32000, "Server is already running", null);
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void WriteStream(json a_data, int a_position)
		{
			int id = a_data["$id"];
			byte[] bytes = a_data["$data"];

			IFWSocketClient c;
			clients.TryGetValue(id, out c);
			if (c != null)
			{
				c.Write(bytes, 0, bytes.Length);
				// The client is forgotten after one reply, so later writes with this id do nothing
				// and CloseStream will not close it.
				clients.Remove(id);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override json ReadStream(int a_position, int a_length)
		{
			return default(json);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		// Closes server
		public override void CloseStream()
		{
			foreach (var conn in clients)
			{
				conn.Value.Close();
			}

			server.Close();

			base.CloseStream();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnClientConnect(IFWSocketClient a_client)
		{
			// One response object per connection is reused and overwritten on every data event.
			json response = new json(json_t.Object);
			int id = nextId++;
			clients.Add(id, a_client);
			a_client.onData = delegate (IFWSocketClient b_client, byte[] bytes, int size)
			{
				var te = System.Text.Encoding.GetEncoding("windows-1252").GetString(bytes, 0, size);

				response["$id"] = id;
				response["$data"] = System.Text.Encoding.GetEncoding("windows-1252").GetBytes(te.ToCharArray(), 0, size);
				JBUS.JCallAsync("js.socket.onReceive", new object[] { "server", response });
			};
		}
	}
}
