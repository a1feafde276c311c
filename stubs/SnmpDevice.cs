// Stand-in for the engine's SNMP module (cvsnmp), its TCP transport (Net::TCP) and the printers it
// talks to. No SNMP is spoken: a request is a plain message (JSON text) that names the operation,
// the OID and the value; a connection carries it to the device at its address and the device's
// reply back. Each device is a table of OID values that a set request writes and the get and
// get-next requests read, in OID order; the version 3 first exchange completes at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JBusType;

namespace JBusCore
{
    internal static class SnmpDevice
    {
        private static readonly Dictionary<string, SortedDictionary<string, string>> s_devices = new Dictionary<string, SortedDictionary<string, string>>();

        private static readonly Dictionary<string, KeyValuePair<string, Queue<byte[]>>> s_connections = new Dictionary<string, KeyValuePair<string, Queue<byte[]>>>();

        private sealed class OidOrder : IComparer<string>
        {
            public int Compare(string a_left, string a_right)
            {
                int[] left = a_left.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                int[] right = a_right.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
                {
                    if (left[i] != right[i])
                    {
                        return left[i].CompareTo(right[i]);
                    }
                }

                return left.Length.CompareTo(right.Length);
            }
        }

        public static JSON Request(string a_operation, string a_oid, string a_value, JSON a_version, JSON a_community)
        {
            Dictionary<string, JSON> message = new Dictionary<string, JSON> { { "op", new JSON(a_operation) }, { "oid", new JSON(a_oid) }, { "value", new JSON(a_value) }, { "version", a_version }, { "community", a_community } };
            return new JSON(Encoding.UTF8.GetBytes(new JSON(message).stringify(false)));
        }

        public static JSON Read(JSON a_reply, string a_field)
        {
            JSON value;
            return JSON.parse(Encoding.UTF8.GetString(a_reply.asBytes())).asObject().TryGetValue(a_field, out value) ? value : new JSON("");
        }

        /// <summary>
        /// Net::TCP::ipv4("tcp.ipv6=address,tcp.port=port,..."): a connection to the device at
        /// that address, named by the namespace it answers.
        /// </summary>
        public static JSON Open(string a_spec)
        {
            Dictionary<string, string> spec = a_spec.Split(',').Select(item => item.Split(new[] { '=' }, 2)).Where(item => item.Length == 2).ToDictionary(item => item[0], item => item[1]);
            string connection = "Net::TCP::connection" + Guid.NewGuid().ToString("N");
            lock (s_connections)
            {
                s_connections.Add(connection, new KeyValuePair<string, Queue<byte[]>>(spec["tcp.ipv6"] + ":" + spec["tcp.port"], new Queue<byte[]>()));
            }

            return new JSON(connection);
        }

        /// <summary>
        /// "connection::push", "::pop" and "::close"; null when a_command names no connection.
        /// </summary>
        public static JSON Connection(string a_command, List<JSON> a_params)
        {
            int sep = a_command.LastIndexOf("::", StringComparison.Ordinal);
            KeyValuePair<string, Queue<byte[]>> connection;
            lock (s_connections)
            {
                if (sep < 0 || !s_connections.TryGetValue(a_command.Substring(0, sep), out connection))
                {
                    return null;
                }

                switch (a_command.Substring(sep + 2))
                {
                    case "push":
                        connection.Value.Enqueue(Answer(connection.Key, a_params[0].asBytes()));
                        return new JSON(true);
                    case "pop":
                        return new JSON(connection.Value.Count > 0 ? connection.Value.Dequeue() : new byte[0]);
                    case "close":
                        return new JSON(s_connections.Remove(a_command.Substring(0, sep)));
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// The addresses of the devices that were reached.
        /// </summary>
        public static JSON Devices()
        {
            lock (s_devices)
            {
                return new JSON(s_devices.Keys.Select(device => new JSON(device.Substring(0, device.LastIndexOf(':')))).ToList());
            }
        }

        private static byte[] Answer(string a_device, byte[] a_request)
        {
            IDictionary<string, JSON> request = JSON.parse(Encoding.UTF8.GetString(a_request)).asObject();
            string oid = request["oid"].asString();
            Dictionary<string, JSON> reply = new Dictionary<string, JSON> { { "oid", new JSON(oid) }, { "value", new JSON("") }, { "end", new JSON(0) } };
            lock (s_devices)
            {
                SortedDictionary<string, string> table;
                if (!s_devices.TryGetValue(a_device, out table))
                {
                    table = new SortedDictionary<string, string>(new OidOrder());
                    s_devices.Add(a_device, table);
                }

                string value;
                switch (request["op"].asString())
                {
                    case "set":
                        table[oid] = request["value"].asString();
                        reply["value"] = request["value"];
                        break;
                    case "get":
                        reply["value"] = new JSON(table.TryGetValue(oid, out value) ? value : "");
                        break;
                    case "getnext":
                        KeyValuePair<string, string> next = table.FirstOrDefault(item => table.Comparer.Compare(item.Key, oid) > 0);
                        reply["end"] = new JSON(next.Key == null ? 1 : 0);
                        reply["oid"] = new JSON(next.Key ?? oid);
                        reply["value"] = new JSON(next.Value ?? "");
                        break;
                    default:
                        // The version 3 discovery: the device names its engine.
                        reply["value"] = new JSON(a_device);
                        break;
                }
            }

            return Encoding.UTF8.GetBytes(new JSON(reply).stringify(false));
        }
    }
}
