/*
 * Exposes SNMP get, set and table-walk operations as JSON-RPC methods. Each operation asks the
 * bridge for an encoded request, sends it with snmpplus over a TCP connection opened through the
 * session handler, and gives the raw reply back to the bridge to decode. The address, the cached
 * protocol choice and the v3 handshake flag are shared by every call. setAddress must run before
 * any request. For SNMP v3, snmp3 performs a first exchange once per address before the first real
 * request.
 */
using System;
using System.Collections.Generic;

using JBusCore;
using JBusType;
using RenneRa;

namespace LORSAVAN
{
	public class AlviZoSNMP : JsonRpcService
	{
		string	m_sessionId;
		/// <summary>
		/// Builds and decodes SNMP messages and receives the address, version, community and v3
		/// settings through its cv_ calls.
		/// </summary>
		JBusBridge	m_bridge;
		Handler		m_handler;

		/// <summary>
		/// Becomes true once the v3 first exchange succeeds in snmp3 and is cleared only by
		/// setAddress, so that exchange runs again only after the address changes.
		/// </summary>
		bool	m_cvSnmpV3KeyExtract;
		string	m_address;
		int		m_port;
		/// <summary>
		/// Cache for isAddressIPv4: "" means not yet checked, "tcp" means IPv4 and "tcp6" means
		/// IPv6.
		/// </summary>
		string	m_connProtocol;

		public AlviZoSNMP(string a_sessionId = "", string a_ns = "SNMP") : base(a_sessionId, a_ns, true, false)
		{
			m_connProtocol = "";
			m_port = 161;			// Default SNMP port
            m_sessionId = a_sessionId;

            m_bridge = new JBusCore.JBusBridge("cvsnmp", m_sessionId);
            m_bridge.JCall("clear", new List<JSON>());

            m_handler = Handler.GetSessionHandler(m_sessionId);
			m_cvSnmpV3KeyExtract = false;
		}

		/// <summary>
		/// Uses one connection per message. The string returned by the open call is the prefix for
		/// the push, pop and close calls, so they must run in that order on the same prefix. The
		/// popped buffer is returned without checks, and callers treat null or empty as a failed
		/// exchange.
		/// </summary>
		byte[] snmpplus(byte[] a_message)
		{
			string base_;
			if (isAddressIPv4())
			{
				base_ = (string)m_handler.JCall("Net::TCP::ipv4", new object[] {
					"tcp.ipv6="	+ m_address	+
					",tcp.port="+ m_port	+
					",file="		});
			}
			else
			{
				// IPv6 addresses add the @delegate=snmp0 option to the same open call.
				base_ = (string)m_handler.JCall("Net::TCP::ipv4", new object[] {
					"@delegate=snmp0"	+
					",tcp.ipv6="	+ m_address	+
					",tcp.port="	+ m_port	+
					",file="		});
			}

			m_handler.JCall(base_ + "::push", new object[] { a_message, -1 } );	// timeout infinite
			json buf = m_handler.JCall(base_ + "::pop", new object[] { -1, -1 } );
			m_handler.JCall(base_ + "::close", new object[0] );

			return (byte[])buf;
		}

		/// <summary>
		/// Does nothing unless the bridge reports version 3 and no first exchange has succeeded for
		/// this address. An empty or null reply throws and leaves the flag false, so the next
		/// request retries the exchange. The return value is always true.
		/// </summary>
		bool snmp3()
		{
			if (getSnmpVersion() == 3 && m_cvSnmpV3KeyExtract==false)
			{
				byte[] r1 = (byte[])(json)m_bridge.JCall("snmp3_getFirstRequestMsg", new List<JSON>());
				byte[] r2 = snmpplus(r1);
				if (r2!=null && r2.Length>0)
				{
						m_cvSnmpV3KeyExtract = true;
						m_bridge.JCall("snmp3_processFirstResponseMsg", new List<JSON> { new JSON(r2) } );
				}
				else
				{
					throw new JsonRpcException (-32000, "SNMP handshake error.", null);
				}
			}
			return true;
		}

		int getSnmpVersion()
		{
			int v = (int)(json)m_bridge.JCall("snmpversion",new List<JSON>());
			return v;
		}

		[JsonRpcMethod("","")]
		public bool setAddress(string a_address)
		{
			if (m_address != a_address)
			{					
				m_bridge.JCall("cvm_setIP", new List<JSON> { new JSON(a_address) });
				m_cvSnmpV3KeyExtract = false;
				m_address = a_address;
				m_connProtocol = "";
			}

			return true;
		}

		/// <summary>
		/// The handler's IPv4 check runs first and the IPv6 check only if it fails. If both fail,
		/// the cache stays "" and the method throws, so every later call checks the address again.
		/// </summary>
		bool isAddressIPv4()
		{
			if (m_connProtocol=="")
			{
				bool r = (bool)m_handler.JCall("Net::TCP::IPv4check", new object[] { m_address } );
				if (r)
				{
					m_connProtocol = "tcp";
				}
				else
				{
					bool r2 = (bool)m_handler.JCall("Net::TCP::IPv6check", new object[] { m_address } );
					if (r2)
					{
						m_connProtocol = "tcp6";
					}
				}
			}

			if (m_connProtocol == "tcp")	return true;
			if (m_connProtocol == "tcp6")	return false;

			throw new JsonRpcException (-32000, "SNMP Address is invalid.", null);
		}

		public string getAddress()
		{
			return m_address;
		}

		[JsonRpcMethod("","")]
		public json getString(string a_oid)
		{
			string s = "";
			uint timeout = 2;
			uint tmcnt = 0;
			bool mtp = false;
			// With v3 the request is sent twice and only the last decoded string is kept. Other
			// versions send it once.
			if (getSnmpVersion()==3) {mtp = true;}
			snmp3 ();
			// Any empty or null reply throws at once, with no retry.
			do
			{
				byte[] r = (byte[])(json) m_bridge.JCall("snmp_getRequestMsg", new List<JSON> { new JSON(a_oid) } );
				byte[] r2 = snmpplus (r);
				if (r2!=null && r2.Length>0)
				{
					s = (string)(json)m_bridge.JCall("snmp_processResponseMsg", new List<JSON> { new JSON(r2) } );
				}
				else
				{
					throw new JsonRpcException (-32000, "SNMP handshake error.", null);
				}
				tmcnt = tmcnt+1;
			} while (mtp && tmcnt<timeout);

			return new json ((object)s);
		}

		[JsonRpcMethod("","")]
		public json getWStrings(string a_oid)
		{
			// Walks a table with get-next requests. The walk stops when the returned OID is no longer
			// under the starting OID, or when the bridge reports the end. A null reply
			// counts as a miss, and three misses in a row end the walk. Any successful row resets
			// the count. An empty, non-null reply throws instead. For example, walking
			// 1.3.6.1.2.1.2.2 stops at the first OID outside that prefix.
			json rets = new json (json_t.Array);
			string s = "";
			uint timeout = 3;
			uint tmcnt = 0;
			snmp3();
			byte[] r2 = null;

			// The trailing dot keeps sibling OIDs out of the walk. With a_oid 1.3.6.1.2.1.2.2, the
			// OID 1.3.6.1.2.1.2.2.1.1.1 matches at index 0, but 1.3.6.1.2.1.2.20 does not, so the
			// walk ends there.
			string preoid = a_oid + ".";
			do
			{
				byte[] r = (byte[])(json) m_bridge.JCall("snmp_getNextRequestMsg", new List<JSON> { new JSON(a_oid) } );
				r2 = snmpplus (r);
				if (r2!=null)
				{
					if (r2.Length>0)
					{
						string newoid = (string)(json)m_bridge.JCall("snmp_getNextOIDStr", new List<JSON> { new JSON(r2) } );
						if ( newoid.IndexOf(preoid) != 0 ) 
						{
							break;
						}
						else
						{
							int endreach = (int)(json)m_bridge.JCall ("snmp_endReach", new List<JSON> { new JSON(r2) } );
							if (endreach!=0)
							{
								break;
							}
							else
							{
								s = (string)(json)m_bridge.JCall("snmp_getValueStr", new List<JSON> { new JSON(r2) } );
								rets.push_back((json)s);
								// Each request asks for the successor of the last OID returned,
								// which moves the walk forward one row at a time.
								a_oid = newoid;
								tmcnt = 0;
							}
						}
					}
					else
					{
						throw new JsonRpcException (-32000, "SNMP handshake error.", null);
					}
				}
				else
				{
					tmcnt = tmcnt+1;
				}
			} while (tmcnt<timeout);

			return rets;
		}

		[JsonRpcMethod("","")]
		public json getStrings(string a_oid)
		{
			json rets = new json (json_t.Array);
			string s = "";
			uint timeout = 3;
			uint tmcnt = 0;
			snmp3();
			byte[] r2 = null;

			string preoid = a_oid + ".";
			do
			{
				byte[] r = (byte[])(json) m_bridge.JCall("snmp_getNextRequestMsg", new List<JSON> { new JSON(a_oid) } );
				r2 = snmpplus (r);
				if (r2!=null)
				{
					if (r2.Length>0)
					{
						string newoid = (string)(json)m_bridge.JCall("snmp_getNextOIDStr", new List<JSON> { new JSON(r2) } );
						if ( newoid.IndexOf(preoid) != 0 ) 
						{
							break;
						}
						else
						{
							int endreach = (int)(json)m_bridge.JCall ("snmp_endReach", new List<JSON> { new JSON(r2) } );
							if (endreach!=0)
							{
								break;
							}
							else
							{
								s = (string)(json)m_bridge.JCall("snmp_processResponseMsg", new List<JSON> { new JSON(r2) } );
								rets.push_back((json)s);
								a_oid = newoid;
								tmcnt = 0;
							}
						}
					}
					else
					{
						throw new JsonRpcException (-32000, "SNMP handshake error.", null);
					}
				}
				else
				{
					tmcnt = tmcnt+1;
				}
			} while (tmcnt<timeout);

			return rets;
		}

		[JsonRpcMethod("","")]
		public json getInteger(string a_oid)
		{
			int i = 0;
			// With v3 the get is sent three times and the last integer is kept. Other versions
			// send it once.
			uint timeout = 3;
			uint tmcnt = 0;
			bool mtp = false;
			if (getSnmpVersion()==3) {mtp = true;}
			snmp3 ();
			do
			{
				byte[] r = (byte[])(json) m_bridge.JCall("snmp_getRequestMsg", new List<JSON> { new JSON(a_oid) } );
				byte[] r2 = snmpplus (r);
				if (r2!=null && r2.Length>0)
				{
					i = (int)(json)m_bridge.JCall("snmp_getValueInt", new List<JSON> { new JSON(r2) } );
				}
				else
				{
					throw new JsonRpcException (-32000, "SNMP handshake error.", null);
				}
				tmcnt = tmcnt+1;
			} while (mtp && tmcnt<timeout);
			return new json ((object)i);
		}

		[JsonRpcMethod("","")]
		public json getBytes(string a_oid)
		{
			// jso is assigned on every path that leaves the loop, because any other path throws.
			json jso;
			uint timeout = 2;
			uint tmcnt = 0;
			bool mtp = false;
			if (getSnmpVersion()==3) {mtp = true;}
			snmp3 ();
			do
			{
				byte[] r = (byte[])(json) m_bridge.JCall("snmp_getRequestMsg", new List<JSON> { new JSON(a_oid) } );
				byte[] r2 = snmpplus (r);
				if (r2!=null && r2.Length>0)
				{
					jso = (json)m_bridge.JCall("snmp_getValueBytes", new List<JSON> { new JSON(r2) } );
				}
				else
				{
					throw new JsonRpcException (-32000, "SNMP handshake error.", null);
				}

				tmcnt = tmcnt+1;
			} while (mtp && tmcnt<timeout);

			return jso;
		}

		/// <summary>
		/// Passes the data and filter string to the handler's JSONfilter call. This method is not
		/// marked as a JSON-RPC method.
		/// </summary>
		public json applyFilter (json a_data, string a_filter)
		{
			json r = m_handler.JCall ("JSONfilter", new object[] { a_data, a_filter } );
			return r;
		}

		[JsonRpcMethod("","")]
		public int setString(string a_oid, string a_value)
		{
			int r = 0;
			uint timeout = 2;
			uint tmcnt = 0;
			bool mtp = false;
			if (getSnmpVersion()==3) {mtp = true;}
			snmp3 ();
			do
			{
				byte[] r1 = (byte[])(json) m_bridge.JCall("snmp_setStringRequestMsg", new List<JSON> { new JSON(a_oid), new JSON(a_value) } );
				byte[] r2 = snmpplus (r1);
				if (r2!=null && r2.Length>0)
				{
					// The result is the bridge's snmp_endReach value for the reply to the set.
					// With v3 the set is sent twice.
					r = (int)(json)m_bridge.JCall ("snmp_endReach", new List<JSON> { new JSON(r2) } );
				}
				else
				{	
					throw new JsonRpcException (-32000, "SNMP handshake error.", null);
				}

				tmcnt = tmcnt+1;
			} while (mtp && tmcnt<timeout);

			return r;
		}

		[JsonRpcMethod("","")]
		public bool setSNMPVersion(string a_version)
		{
				// Parses the version as a decimal integer, so a non-numeric string throws a
				// FormatException before the bridge is called.
				int v = Convert.ToInt32(a_version);
				m_bridge.JCall("cv_setSNMPVer", new List<JSON> { new JSON(v) } );
				return true;
		}

		[JsonRpcMethod("","")]
		public bool setV3Parameters(
			string a_userName,
			string a_contextName,
			string a_authProtocol,
			string a_authPassword,
			string a_privProtocol,
			string a_privPassword
			)
		{
			m_bridge.JCall("cv_setV3Parameters", new List<JSON> {
				new JSON(a_userName),
				new JSON(a_contextName),
				new JSON(a_authProtocol),
				new JSON(a_authPassword),
				new JSON(a_privProtocol),
				new JSON(a_privPassword)
			});
			return true;
		}

        [JsonRpcMethod("","")]
		public json localDiscovery(
			string a_snmpVersion,
			string a_communityName,
			int a_timeout_sec,
			bool a_ipv6
			)
		{
			// All four arguments go to the bridge unchanged, and its result is returned as-is.
			// Neither the address nor the v3 handshake state is used here.
			json r = (json)m_bridge.JCall("cv_localDiscovery",new List<JSON> {
                new JSON(a_snmpVersion),
                new JSON(a_communityName),
                new JSON(a_timeout_sec),
                new JSON(a_ipv6)
            });
			return r;
		}

		[JsonRpcMethod("","")]
		public bool setCommunityName(string a_communityName)
		{
			m_bridge.JCall("cv_setCommunityName",new List<JSON> {
                new JSON(a_communityName)
            });
			return true;
		}

    }
}
