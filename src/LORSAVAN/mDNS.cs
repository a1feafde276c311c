/*
 * Browses for a service type over multicast DNS and reports each responder as a device status.
 * StartBrowse opens a UDP socket on the multicast group, sends one PTR query and wires OnConnect,
 * which attaches OnRecv to each client. OnRecv decodes replies through the session handler and
 * forwards host name and address via its OnStatus call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using RenneRa;
using JBusType;
using LORSAVANLogger;

namespace LORSAVAN
{
    public class mDNS : JsonRpcService
    {
        Handler api;
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public mDNS(String a_sessionId = "", String a_ns = "MDNS") 
            : base(a_sessionId, a_ns, true, false) {
            // OnRecv uses this session handler both to decode replies and to publish status.
            this.api = Handler.GetSessionHandler(a_sessionId);
        }

        [JsonRpcMethodAttribute("","")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool StartBrowse(String a_serviceType) {
            IPEndPoint l_lep = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
            FWSocketServerUDP l_mDNS = new FWSocketServerUDP(l_lep.Address.ToString(), l_lep.Port);
            l_mDNS.onConnect = OnConnect;
            l_mDNS.Listen(100);
            // One PTR question (type 12, class 1) for the requested service type, one label a part.
            System.Collections.Generic.List<byte> l_query = new System.Collections.Generic.List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            // Each dot-separated part becomes a length-prefixed label, so "_http._tcp.local" gives
            // 5 "_http", 4 "_tcp", 5 "local"; empty parts from leading or doubled dots are
            // dropped.
            foreach (String l_label in a_serviceType.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)) {
                l_query.Add((byte)l_label.Length);
                l_query.AddRange(System.Text.Encoding.ASCII.GetBytes(l_label));
            }
            // The leading zero ends the name before the type and class fields.
            l_query.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            byte[] l_data = l_query.ToArray();
            l_mDNS.SendTo(l_data, l_lep);            
            // Replies arrive later through OnRecv, not in this return value.
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnConnect(IFWSocketClient a_client) {
            a_client.onData = OnRecv;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnRecv(IFWSocketClient a_client, byte[] a_data, int a_size) {
            JBusType.json l_msg = api.JCall("Decode", new json(a_data), "MDNS");
            String l_ip = null;
            // A reply with neither a Host nor a From address is ignored.
            if (l_msg.ContainsKey("Host"))
                l_ip = (String)l_msg["Host"];
            else if (l_msg.ContainsKey("From"))
                l_ip = (String)l_msg["From"];
            else return;
            if (!l_msg.ContainsKey("Answers"))
                return;
            String l_host = "";
            // Only the first PTR answer is used; its type suffix is removed, so
            // "printer._ipp._tcp.local" with type "_ipp._tcp.local" yields "printer".
            foreach (json l_ans in l_msg["Answers"]) {
                if ((String)l_ans["Type"] == "PTR") {
                    String l_type = (String)l_ans["TypeName"];
                    l_host = (String)l_ans["Name"];
                    l_host = l_host.Replace("." + l_type, "");
                    break;
                }
            }
            // Nothing is reported unless both an address and a host name were found.
            if (!String.IsNullOrWhiteSpace(l_ip) && !String.IsNullOrWhiteSpace(l_host)) {
                json l_devStatus = new json(json_t.Object);
                json l_data = new json(json_t.Object);
                l_data[kJBusType.NetTypeAttribute.EntityName] = l_host;
                l_data[kJBusType.NetTypeAttribute.EntityIp] = l_ip;
                l_devStatus[kJBusType.NetTypeAttribute.DeviceStatus] = l_data;
                this.api.JCall("OnStatus", "NIC_mDNS/2.0", l_devStatus);
            }
        }
    }
}
