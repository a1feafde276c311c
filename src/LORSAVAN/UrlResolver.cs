/*
 * Routes URI-addressed resource reads, writes, existence checks and stream creation, exposed as
 * JSON-RPC methods, to scheme handlers registered in-process. When a scheme is not registered
 * locally, it falls back to a native-side bridge. Each request string is parsed into a Uri, and
 * its Scheme picks the handler from a dictionary that the lookup, add and remove methods share
 * under one lock. Local handler calls are asynchronous and are waited on synchronously from the
 * RPC entry points. Errors become JsonRpcException with code -32000, except in stat and exists,
 * which report failure as false. Static helpers convert between streams, byte arrays and UTF-8
 * strings, and split query strings.
 */
namespace LORSAVAN
{
    using System;
    using JBusType;
    using RenneRa;
    using JBusCore;
    using LORSAVANLogger;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Linq;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public class UrlResolver : JsonRpcService
    {
        /// <summary>
        /// Bit flags combined with |: for example CreateOrOpen | ReadWrite gives Value 1 | 16 = 17.
        /// IsSet returns true when any bit of its argument overlaps, so IsSet(ReadOnly | ReadWrite)
        /// is true for 17 because the 16 bit matches.
        /// </summary>
        public struct ResolveOptions
        {
            private uint m_val;
            public static readonly ResolveOptions CreateOrOpen = new ResolveOptions(1);
            public static readonly ResolveOptions OpenIfExists = new ResolveOptions(2);
            public static readonly ResolveOptions CreateIfNotExist = new ResolveOptions(4);
            public static readonly ResolveOptions ReadOnly = new ResolveOptions(8);
            public static readonly ResolveOptions ReadWrite = new ResolveOptions(16);
            private ResolveOptions(uint a_val)
            {
                // A struct constructor must have every field definitely assigned before a property
                // setter can be called on this, so the whole struct is zeroed first.
                this = default(ResolveOptions);
                Value = a_val;
            }
            public static ResolveOptions operator |(ResolveOptions a, ResolveOptions b)
            {
                return new ResolveOptions(a.Value | b.Value);
            }
            public uint Value
            {
                get { return this.m_val; }
                private set { this.m_val = value; }
            }
            public bool IsSet(ResolveOptions a_opt)
            {
                return ((a_opt.Value & Value) != 0);
            }
        }

        /// <summary>
        /// Maps scheme names to handlers, and one handler can sit under several names. Only
        /// HasScheme, AddScheme and RemoveScheme take m_schemesLock around it.
        /// </summary>
        private Dictionary<string, UrlResolverScheme> m_schemes;
        /// <summary>
        /// Maps JStream names to the registered JStream whose Namespace getJStream uses; no lock
        /// guards it.
        /// </summary>
        private Dictionary<string, JStream> m_jstreams;
        private object m_schemesLock;
        private string m_nativeSessionId;
        private Handler m_jsonRpcHandler;
        /// <summary>
        /// Talks to the native session; used for schemes not registered here and for data_filter.
        /// </summary>
        private JBusBridge m_JBusBridge;
        public UrlResolver(string a_jsonrpcSessionId, string a_nativeSessionID, string a_ns = "RESOLVER") : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            m_schemesLock = new object();
            m_nativeSessionId = a_nativeSessionID;
            m_jsonRpcHandler = Handler.GetSessionHandler(a_jsonrpcSessionId);
            m_JBusBridge = new JBusBridge(m_nativeSessionId);
            m_schemes = new Dictionary<string, UrlResolverScheme>();
            m_jstreams = new Dictionary<string, JStream>();
        }

        /// <summary>
        /// The UI locale, as the session's "JsonRpcService" (FWJsonRpcService) reports it.
        /// </summary>
        public string Locale
        {
            get { return (string)m_jsonRpcHandler.JCall("JsonRpcService::getLocale", false); }
        }

        public bool HasScheme(string a_scheme)
        {
            lock (m_schemesLock)
            {
                // Looks up the lower-cased name, matching the lower-casing in RemoveScheme.
                return m_schemes.ContainsKey(a_scheme.ToLower());
            }
        }

        public UrlResolverScheme GetScheme(string a_scheme)
        {
            // Exact-case lookup without taking m_schemesLock; returns null when the name is not
            // registered.
            if (m_schemes.ContainsKey(a_scheme))
            {
                return m_schemes[a_scheme];
            }
            return null;
        }

        public void AddScheme(UrlResolverScheme a_scheme)
        {
            lock (m_schemesLock)
            {
                // Every name the handler reports is tried. A name already present (compared in
                // lower case) keeps its first handler and is skipped without error. HasScheme
                // takes the same lock again, which Monitor allows because it is re-entrant.
                foreach (string item in a_scheme.Scheme())
                {
                    if (!HasScheme(item))
                    {
                        FWLogger.Logger.Info("Added scheme : " + item, "");
                        m_schemes.Add(item, a_scheme);
                    }
                }
            }
        }

        public void RemoveScheme(String a_scheme)
        {
            lock (m_schemesLock)
            {
                FWLogger.Logger.Info("Remove " + a_scheme, "");
                m_schemes.Remove(a_scheme.ToLower());
            }
        }

        public void AddJStream(JStream a_jstream)
        {
            // Dictionary.Add throws ArgumentException on a name that is already registered, and
            // names added before it stay in place.
            foreach (string item in a_jstream.Name())
            {
                m_jstreams.Add(item, a_jstream);
            }
        }

        public void RemoveJStream(string a_jstream)
        {
            m_jstreams.Remove(a_jstream);
        }

        /// <summary>
        /// Returns Stream.Null when no local handler exists for the scheme, so callers get an empty
        /// stream instead of an exception.
        /// </summary>
        internal async Task<Stream> Resolve(Uri a_uri, ResolveOptions a_opt)
        {
            if (m_schemes.ContainsKey(a_uri.Scheme))
            {
                Stream result = await m_schemes[a_uri.Scheme].Resolve(a_uri, a_opt);
                // Rewinds the handler's stream so the caller reads from byte 0, whatever position
                // the handler left it at.
                result.Seek(0, SeekOrigin.Begin);
                return result;
            }

            return Stream.Null;
        }

        /// <summary>
        /// Tries the local handler first, then asks the bridge whether it has a resolver for the
        /// scheme and forwards the original string. Any failure after parsing, including an unknown
        /// scheme, returns false rather than throwing; only an unparsable URI raises error -32000.
        /// </summary>
        [JsonRpcMethod()]
        public json stat(String a_uri)
        {
            Uri uri;
            try
            {
                uri = new Uri(a_uri);
            }
            catch (System.Exception)
            {
                throw new JsonRpcException(-32000, "Invalid Uri :" + a_uri);
            }

            try
            {
                if (HasScheme(uri.Scheme))
                {
                    return m_schemes[uri.Scheme].Stat(uri);
                }

                if (m_JBusBridge.JCall("hasUrlResolver", uri.Scheme).asBool())
                {
                    return (json)m_JBusBridge.JCall("resolverStat", a_uri);
                }

                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads from the current position in 16 KB chunks until Read returns 0; a 40000-byte
        /// stream takes reads of 16384, 16384 and 7232 bytes.
        /// </summary>
        public static byte[] Stream2Byte(Stream a_stream)
        {
            byte[] buffer = new byte[16384];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = a_stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Always reads from the start of the stream and leaves it open, since the reader is
        /// created with leaveOpen true.
        /// </summary>
        public static string FromStream(Stream a_stream, bool forceBOM = false)
        {
            a_stream.Seek(0, SeekOrigin.Begin);
            byte[] bom = new byte[3];

            a_stream.Read(bom, 0, 3);
            // EF BB BF is the UTF-8 byte order mark. Passing true to UTF8Encoding gives the
            // encoding that preamble, and StreamReader then skips matching leading bytes, so the
            // mark does not show up as U+FEFF in the text. A stream shorter than three bytes
            // leaves zeros in the buffer and is read as having no mark.
            forceBOM = forceBOM || (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf);
            a_stream.Seek(0, SeekOrigin.Begin);

            StreamReader sr = new StreamReader(a_stream, new UTF8Encoding(forceBOM), false, 1024, true);
            string result = sr.ReadToEnd();
            return result;
        }

        public static byte[] GetBytes(Stream stream)
        {
            // An empty stream is rejected. Length does not depend on the current position, but
            // CopyTo copies only from the current position onward.
            if (stream.Length == 0)
            {
                throw new System.IO.InvalidDataException("stream must not be null");
            }

            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The returned stream is rewound to 0 so it can be read immediately.
        /// </summary>
        public static Stream FromBytes(byte[] byteArray)
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(byteArray, 0, byteArray.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public static Stream FromString(string a_str, bool forceBOM = false)
        {
            MemoryStream result = new MemoryStream();
            // With forceBOM true the writer emits EF BB BF before the text, so FromString("a",
            // true) gives 4 bytes. leaveOpen true keeps result usable after the writer is
            // disposed.
            using (StreamWriter sw = new StreamWriter(result, new UTF8Encoding(forceBOM), 1024, true))
            {
                sw.Write(a_str);
                sw.Flush();
            }
            
            // Rewinds so callers read what was just written.
            result.Seek(0, SeekOrigin.Begin);

            return result;
        }

        /// <summary>
        /// The data is sent as JSON text and filtered on the native side; any bridge failure
        /// becomes error -32000 naming the filter.
        /// </summary>
        private json ApplyFilter(json a_data, string a_filter)
        {
            try
            {
                return (json)m_JBusBridge.JCall("data_filter", a_data.asJSON(), a_filter);
            }
            catch (Exception)
            {
                throw new JsonRpcException(-32000, "data_filter:Error filtering data with filter:" + a_filter);
            }
        }

        /// <summary>
        /// Throws a plain Exception for unregistered schemes; the RPC callers wrap it into
        /// JsonRpcException.
        /// </summary>
        private async Task<json> ResolveGet(Uri a_uri, json a_option = default(json))
        {
            if (m_schemes.ContainsKey(a_uri.Scheme))
            {
                json result = await m_schemes[a_uri.Scheme].ResolveGet(a_uri, a_option);
                return result;
            }
            throw new System.Exception("Invalid Project");
        }

        /// <summary>
        /// Same lookup as ResolveGet, passing the data on to the handler's ResolveSet.
        /// </summary>
        private async Task<json> ResolveSet(Uri a_uri, json a_data, json a_option = default(json))
        {
            if (m_schemes.ContainsKey(a_uri.Scheme))
            {
                json result = await m_schemes[a_uri.Scheme].ResolveSet(a_uri, a_data, a_option);
                return result;
            }
            throw new System.Exception("Invalid Project");
        }

        [JsonRpcMethod()]
        public json getResource(String uri, String filter)
        {
            Uri a_uri;
            json result;

            try
            {
                // Strings longer than 65519 characters are cut to their first 65519 before
                // parsing, but the bridge fallback below still receives the full string.
                if (uri.Length > 65519)
                {
                    a_uri = new Uri(uri.Substring(0, 65519));
                }
                else
                {
                    a_uri = new Uri(uri);
                }
            }
            catch (System.Exception)
            {
                throw new JsonRpcException(-32000, "Invalid Uri :" + uri);
            }

            try
            {
                if (HasScheme(a_uri.Scheme))
                {
                    // The local handler's asynchronous result is obtained through
                    // AsyncHelpers.RunSync so the RPC method can return json directly.
                    result = AsyncHelpers.RunSync(() => ResolveGet(a_uri));
                    // An empty filter returns the data unchanged; any other filter goes through
                    // data_filter.
                    if (filter != "")
                    {
                        result = ApplyFilter(result, filter);
                    }
                    return result;
                }
                // Unregistered schemes go straight to the bridge's getFileJson, which receives the
                // filter itself, so no local filtering happens on this path.
                return (json)m_JBusBridge.JCall("getFileJson", uri, filter);
            }
            catch (System.Exception)
            {
                // Every failure, including an ApplyFilter error, is replaced by this message, so
                // the inner error text is not passed on.
                throw new JsonRpcException(-32000, "Failed resolving " + uri + "@" + filter);
            }
        }

        /// <summary>
        /// Expects an array of objects with Uri and Filter fields. Successes are stored under their
        /// URI string, so a repeated URI keeps the last result, and failures are listed without
        /// stopping the batch. For [{Uri:"a:x",Filter:""},{Uri:"bad",Filter:""}] where only the
        /// first resolves, the reply is {Resources:{"a:x":...}, NotFound:["bad"]}.
        /// </summary>
        [JsonRpcMethod()]
        public json getResourceBatch(json uris)
        {
            json result = new json(json_t.Object);
            json fail = new json(json_t.Array);
            json res = new json(json_t.Object);

            for (int i = 0; i < uris.Count(); i++)
            {
                var uri_str = (string)uris[i]["Uri"];

                var filter_str = (string)uris[i]["Filter"];

                try
                {
                    json resource = getResource(uri_str, filter_str);
                    result[uri_str] = resource;
                }
                catch (System.Exception)
                {
                    fail.push_back(uri_str);
                }
            }
            res["Resources"] = result;
            res["NotFound"] = fail;
            return res;
        }

        /// <summary>
        /// For local handlers the filter is applied to the incoming data before it is stored; for
        /// bridge-handled schemes the raw data and filter are forwarded together.
        /// </summary>
        [JsonRpcMethod()]
        public json setResource(String uri, json data, String filter)
        {
            Uri a_uri;

            try
            {
                a_uri = new Uri(uri);
            }
            catch (System.Exception)
            {
                throw new JsonRpcException(-32000, "Invalid Uri :" + uri);
            }

            try
            {
                if (HasScheme(a_uri.Scheme))
                {
                    if (filter != "")
                    {
                        data = ApplyFilter(data, filter);
                    }
                    return AsyncHelpers.RunSync(() => ResolveSet(a_uri, data));
                }
                else if (m_JBusBridge.JCall("hasUrlResolver", a_uri.Scheme).asBool()) 
                {
                    return (json)m_JBusBridge.JCall("resolverSetJson", uri, data.asJSON(), filter);
                }
                else
                {
                    throw new JsonRpcException(-32000, "Invalid resolver scheme:" + a_uri.Scheme);
                }
            }
            catch (System.Exception e)
            {
                // The inner message is appended, so an unknown scheme ends as "Failed resolving
                // uri@filter -> Invalid resolver scheme:x".
                throw new JsonRpcException(-32000, "Failed resolving " + uri + "@" + filter + " -> " + e.Message);
            }
        }

        [JsonRpcMethod()]
        public string getJStream(string a_uri)
        {
            Uri uri;
            try
            {
                uri = new Uri(a_uri);
            }
            catch
            {
                throw new JsonRpcException(-32000, "Invalid Uri :" + a_uri);
            }

            // A JStream must be registered under the URI's scheme. The stream itself comes from
            // the scheme handler table, and Resolve yields Stream.Null if that table has no entry.
            if (!m_jstreams.ContainsKey(uri.Scheme))
            {
                throw new JsonRpcException(-32000, "Not exist scheme :" + uri.Scheme);
            }

            // Asks for open-or-create with read/write access (flags 1 | 16 = 17).
            Task<Stream> t = Task.Run(async () => await Resolve(uri, ResolveOptions.CreateOrOpen | ResolveOptions.ReadWrite));
            
            try
            {
                // Wait rethrows handler failures wrapped in AggregateException, which the catch
                // below turns into error -32000.
                t.Wait();

                // The handler creates an instance of the JStream's namespace around the resolved
                // stream and returns its string result.
                return m_jsonRpcHandler.CreateInstanceOf(m_jstreams[uri.Scheme].Namespace(), t.Result);
            }
            catch (System.Exception)
            {
                throw new JsonRpcException(-32000, "Failed creating JStream :" + uri);
            }
        }

        [JsonRpcMethod()]
        public bool exists(string a_uri)
        {
            try
            {
                // The Uri is built only to validate the string; stat parses it again.
                Uri uri = new Uri(a_uri);
            }
            catch
            {
                throw new JsonRpcException(-32000, "Invalid Uri :" + a_uri);
            }

            try
            {

                json result = stat(a_uri);
                // When stat yields an object, its exists field decides. Any other result, such as
                // false, leads to a probe that fetches the resource unfiltered and returns true
                // only if that succeeds.
                if (result.getType() == json_t.Object)
                {
                    bool e = (bool)result["exists"];
                    return e;
                }
                else
                {
                    try
                    {
                        getResource(a_uri, "");
                        return true;
                    }
                    catch (System.Exception){}
                }
            }
            catch (System.Exception) { }

            return false;
        }  

        /// <summary>
        /// Takes everything after the first '?', if any, and splits on '&amp;' and then on '='. A
        /// pair without exactly one '=' keeps only its first part, with an empty value:
        /// "p?x=1&amp;y&amp;z=2=3" gives x=1, y="" and z="". Values are not URL-decoded, and an
        /// empty input yields one empty key. A repeated key makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(string s)
        {
            var nvc = new Dictionary<string, string>();

            if (s.Contains("?"))
            {
                s = s.Substring(s.IndexOf('?') + 1);
            }

            foreach (string vp in Regex.Split(s, "&"))
            {
                string[] singlePair = Regex.Split(vp, "=");
                if (singlePair.Length == 2)
                {
                    nvc.Add(singlePair[0], singlePair[1]);
                }
                else
                {
                    nvc.Add(singlePair[0], string.Empty);
                }
            }

            return nvc;
        }
    }
}
