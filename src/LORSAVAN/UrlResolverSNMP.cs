using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using JBusType;
using RenneRa;

namespace LORSAVAN
{
    //Delegate implement Template Handler for application
    public delegate string TemplateHandler(string[] param);
    /// <summary>
    /// Each call to Resolve, ResolveGet or ResolveSet creates a new SNMPStream over the same
    /// m_SNMP.
    /// </summary>
    public class AlviZoSNMPResolver : UrlResolverScheme
    {
        // Query keys of a snmp:// or oid:// URL.
        private const string QUERY_TYPE_KEY = "type";
        /// <summary>
        /// Both timeout and retries must be in the query, because init reads them with the
        /// dictionary indexer and int.Parse, so a missing key or a non-numeric value throws before
        /// any SNMP call. Timeout is in milliseconds, as passed to Task.Wait.
        /// </summary>
        private const string QUERY_TIMEOUT_KEY = "timeout";
        private const string QUERY_RETRIES_KEY = "retries";

        /// <summary>
        /// Static, so every instance sees the session id of the most recently constructed resolver.
        /// </summary>
        public static string m_sessionId;

        /// <summary>
        /// One AlviZoSNMP per resolver, shared by every stream it creates, so an address set by one
        /// stream is seen by the others.
        /// </summary>
        AlviZoSNMP m_SNMP = null;

        /// <summary>
        /// Wraps one SNMP value as a MemoryStream: read-only streams are filled with the value when
        /// built, and writable ones collect bytes that Flush sends as a single set.
        /// </summary>
        public class SNMPStream : MemoryStream
        {
            AlviZoSNMP m_SNMP = null;
            bool m_readOnly = false;
            string m_path = "";
            int m_retries = 0;
            int m_timeout = 0;
            /// <summary>
            /// Chooses the getter in ReadValue; it stays null when the query has no type, which
            /// selects the plain string getter.
            /// </summary>
            string m_dataType = null;

            void init(AlviZoSNMP a_SNMP, Uri a_uri)
            {
                m_SNMP = a_SNMP;
                if (a_uri.AbsoluteUri.Contains("snmp://"))
                {
                    if (m_SNMP.getAddress() == null)
                    {
                        throw new JsonRpcException((int)error_response.INTERNAL, "Address not set for AlviZoSNMPResolver use setAddress before doing any gets/sets", null);
                    }
                    a_uri = new Uri(a_uri.ToString().Replace("snmp://", "oid://"));
                    m_path = Uri.UnescapeDataString(Path.GetFileName(a_uri.Host.ToUpper()).Replace("_", "."));
                }
                else
                {
                    string addr = a_uri.Host.ToUpper().Replace("ONLINE.", "").Replace("OFFLINE.", "");
                    m_SNMP.setAddress(addr);
                    m_path = Uri.UnescapeDataString(Path.GetFileName(a_uri.AbsolutePath.ToUpper()).Replace("_", "."));
                }
                FWLogger.Logger.Info("AlviZoSNMPResolver m_path = " + m_path);

                string query = a_uri.Query;
                Dictionary<string, string> queryParams = UrlResolver.ParseQueryString(query);

                if (queryParams.ContainsKey(QUERY_TYPE_KEY))
                {
                    m_dataType = queryParams[QUERY_TYPE_KEY];
                }

                // With retries of zero, the loops in ReadValue and WriteValue never run and both
                // report a timeout at once.
                m_timeout = int.Parse(queryParams[QUERY_TIMEOUT_KEY]);
                m_retries = int.Parse(queryParams[QUERY_RETRIES_KEY]);

            }

            /// <summary>
            /// The address is taken from the URL host again, or from the shared AlviZoSNMP when the
            /// host is empty or, for snmp:// URLs, is the OID. It must match the current shared address, so a change made meanwhile
            /// by another stream is reported rather than read from the wrong device.
            /// </summary>
            public string ReadValue(Uri a_uri)
            {
                string rt = "";
                try
                {
                    // For snmp URLs the host is the OID, so the expected address falls back to
                    // whatever the shared object holds now. The check below then fails only if the
                    // address changes before the task runs.
                    string port = a_uri.Scheme == "snmp" ? "" : a_uri.Host.ToUpper().Replace("ONLINE.", "").Replace("OFFLINE.", "");
                    if (port == "")
                        port = m_SNMP.getAddress();
                    int i;
                    // Counts down from m_retries. A success breaks with i still above zero, so i
                    // == 0 after the loop means every attempt missed the timeout. With retries=3
                    // and timeout=1000, that is up to three one-second waits.
                    for (i = m_retries; i > 0; i--)
                    {
                        var task = Task.Run(() =>
                        {
                            // Checked inside each attempt because another stream can change the
                            // shared address between attempts.
                            if (m_SNMP.getAddress() != port)
                            {
                                FWLogger.Logger.Info("AlviZoSNMPResolver mismatched address " + m_SNMP.getAddress() + " != " + port);
                                throw new JsonRpcException((int)error_response.INTERNAL, "m_SNMP.getAddress( " + m_SNMP.getAddress() + " != " + port, null);
                            }
                            string s = "";
                            switch (m_dataType)
                            {
                                case "int":
                                    {
                                        var value_int = m_SNMP.getInteger(m_path);
                                        s = (string)value_int.asObject().ToString();
                                        break;
                                    }

                                case "string":
                                    {
                                        s = (string)m_SNMP.getString(m_path);
                                        break;
                                    }

                                case "strings":
                                    {
                                        var value_strs = m_SNMP.getStrings(m_path);
                                        s = value_strs.stringify(false);
                                        break;
                                    }

                                case "wstrings":
                                    {
                                        var value_wstrs = m_SNMP.getWStrings(m_path);
                                        s = value_wstrs.stringify(false);
                                        break;
                                    }

                                case "mac":
                                    {
                                        var value_mac_bytes = m_SNMP.getBytes(m_path);
                                        // The raw bytes become text through the shared object's
                                        // "mac" or "ip" filter.
                                        s = (string)m_SNMP.applyFilter(value_mac_bytes, "mac");
                                        break;
                                    }

                                case "ip":
                                    {
                                        var value_ip_bytes = m_SNMP.getBytes(m_path);
                                        s = (string)m_SNMP.applyFilter(value_ip_bytes, "ip");
                                        break;
                                    }

                                default:
                                    {
                                        var value = m_SNMP.getString(m_path);
                                        s = (string)value;
                                        break;
                                    }

                            }
                            return s;
                        });
                        // Task.Wait returns false when the timeout elapses. If the task threw
                        // instead, Wait rethrows its exception wrapped in an AggregateException,
                        // which the catch below turns into the generic failure.
                        if (task.Wait(m_timeout))
                        {
                            rt = task.Result;
                            FWLogger.Logger.Info("AlviZoSNMPResolver::get " + m_path + " = " + rt);
                            break;
                        }
                        // After a timed-out attempt, a changed shared address ends the retries
                        // instead of trying again.
                        if (m_SNMP.getAddress() != port)
                        {
                            FWLogger.Logger.Info("m_SNMP.getAddress( " + m_SNMP.getAddress() + " != " + port);
                            throw new JsonRpcException((int)error_response.INTERNAL, "m_SNMP.getAddress( " + m_SNMP.getAddress() + " != " + port, null);
                        }
                        FWLogger.Logger.Info("AlviZoSNMPResolver m_retries = " + i);
                    }
                    if (i == 0)
                    {
                        FWLogger.Logger.Info("AlviZoSNMPResolver get timeout " + m_path);
                        throw new JsonRpcException((int)error_response.INTERNAL, "AlviZoSNMPResolver get timeout", null);
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in the try block, including the timeout and mismatch errors
                    // thrown above, reaches the caller as the same "snmp failed" error; the
                    // specific message only goes to the log.
                    FWLogger.Logger.Info("AlviZoSNMPResolver " + m_path + ", " + ex.Message);
                    throw new JsonRpcException((int)error_response.INTERNAL, "AlviZoSNMPResolver snmp failed", null);
                }

                return rt;
            }

            /// <summary>
            /// Sends a_data as a string set on m_path with the same retry and timeout scheme as
            /// ReadValue, but without the address check; returns an empty string on success.
            /// </summary>
            public string WriteValue(string a_data)
            {
                // A setString result of 0 means success. The -1 remains only if no attempt
                // finished, and the i == 0 test catches that case first.
                int rt = -1;
                int i;
                for (i = m_retries; i > 0; i--)
                {
                    var task = Task.Run(() =>
                    {
                        return m_SNMP.setString(m_path, a_data);
                    });
                    if (task.Wait(m_timeout))
                    {
                        rt = task.Result;
                        FWLogger.Logger.Info("AlviZoSNMPResolver::set " + m_path + " = " + a_data);
                        break;
                    }
                    FWLogger.Logger.Info("AlviZoSNMPResolver m_retries = " + i);
                }
                if (i == 0)
                {
                    FWLogger.Logger.Info("AlviZoSNMPResolver set timeout " + m_path);
                    throw new JsonRpcException((int)error_response.INTERNAL, "AlviZoSNMPResolver set timeout", null);
                }
                if (rt != 0)
                {
                    FWLogger.Logger.Info("AlviZoSNMPResolver set response error " + m_path);
                    throw new JsonRpcException((int)error_response.INTERNAL, "AlviZoSNMPResolver set reponse error", null);
                }

                return "";
            }

            /// <summary>
            /// Builds a stream without reading anything, because ResolveGet and ResolveSet call
            /// ReadValue or WriteValue themselves afterwards.
            /// </summary>
            public SNMPStream(AlviZoSNMP a_SNMP, Uri a_uri)
            {
                init(a_SNMP, a_uri);
            }

            public SNMPStream(AlviZoSNMP a_SNMP, Uri a_uri, UrlResolver.ResolveOptions a_opt)
            {
                m_readOnly = a_opt.IsSet(UrlResolver.ResolveOptions.ReadOnly);
                init(a_SNMP, a_uri);

                string result = "";
                // Only read-only streams fetch the value; writable ones start empty, so Flush
                // sends just what the caller writes.
                if (m_readOnly)
                {
                    result = ReadValue(a_uri);
                }
                var enc = new System.Text.UTF8Encoding();
                Byte[] bytes = enc.GetBytes(result);
                // Position is left at the end of the written bytes.
                Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// On a writable stream, each Flush decodes the whole MemoryStream content as UTF-8 and
            /// sends it as one value.
            /// </summary>
            public override void Flush()
            {
                if (!m_readOnly)
                {
                    try
                    {
                        var data = this.ToArray();
                        var enc = new System.Text.UTF8Encoding();
                        var msg = enc.GetString(data, 0, data.Length);
                        WriteValue(msg);
                    }
                    catch (JsonRpcException ex)
                    {
                        FWLogger.Logger.Info("AlviZoSNMPResolver " + m_path + ", " + ex.Message);
                        // Only the timeout and response errors from WriteValue propagate; any
                        // other JsonRpcException is logged, and Flush returns normally.
                        if (ex.message == "AlviZoSNMPResolver set timeout" || ex.message == "AlviZoSNMPResolver set reponse error")
                        {
                            throw ex;
                        }
                    }
                }
            }
        }

        public AlviZoSNMPResolver(string a_sessionId)
        {
            m_SNMP = new AlviZoSNMP(a_sessionId, "SNMP_PORT");
            m_sessionId = a_sessionId;

        }

        public override string[] Scheme()
        {
            return new string[] { "snmp", "oid" };
        }

        /// <summary>
        /// The ReadOnly option decides whether the value is read at once or the stream collects
        /// data for Flush.
        /// </summary>
        public async override Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            return new SNMPStream(m_SNMP, a_uri, a_opt);
        }

        /// <summary>
        /// The stream is built without options, so the value is fetched exactly once, by the
        /// explicit ReadValue.
        /// </summary>
        public async override Task<json> ResolveGet(Uri a_uri, json a_opt)
        {
            string result = "";
            var stream = new SNMPStream(m_SNMP, a_uri);
            result = stream.ReadValue(a_uri);
            return (json)result;
        }

        /// <summary>
        /// a_data is cast to string and set in one call. The result is the empty string from
        /// WriteValue, and failures surface as the JsonRpcException it throws.
        /// </summary>
        public async override Task<json> ResolveSet(Uri a_uri, json a_data, json a_opt)
        {
            string result = "";
            var stream = new SNMPStream(m_SNMP, a_uri);
            result = stream.WriteValue((string)a_data);
            return (json)result;
        }

    }

}
