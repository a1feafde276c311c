/*
 * Serves a printer queue's property bag as JSON under the "queueProps" host, turning URI path
 * segments into lookups and writes. The constructor picks a backing store and runs one ResolveGet.
 * Plain reads fill a per-instance JSON cache, one entry per first path segment, and serve later
 * reads from it; "type=slice" reads go to the store each time. Writes change the cache, and
 * "slice" writes also merge into the stored value, while "format=yaml" copies a cached entry back
 * to the store. Every store access locks on the store object, and the nested JSON-RPC service
 * finds a printer by name through the session handler.
 */
#pragma warning disable 428

namespace MELLATEC
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Windows.Data.Xml.Dom;
    using Windows.Storage.Streams;
    using LORSAVAN;
    using RenneRa;
    using JBusCore;
    using JBusType;
    using JBusSettingStores;
    using Microsoft.Samples.Printing.PrinterExtension;
    using NullStores;
    using PrinterPropertyStores;
    using SettingStores;
    using UrlJsonHelpers;
    using JsonValue = JBusType.json;

    public partial class QueuePropertyBagResolver : UrlResolverHost
    {
        public partial class QPBExtras : JsonRpcService
        {
            /// <summary>
            /// Fetches the printer list from the session handler and compares each "name" to the
            /// argument with an exact, case-sensitive match. The first match hands its "id" to
            /// setPrinterContextById and returns that result, and no match returns false.
            /// </summary>
            [JsonRpcMethod]
            public bool setPrinterContext(string name)
            {
                var ctx = Handler.GetSessionHandler(SessionId);
                var printers = ctx.JCall("jbus.printerServices.getPrinters");
                foreach (JsonValue printer in printers)
                {
                    var printerName = (string)printer["name"];
                    if (printerName == name)
                    {
                        var printerId = (string)printer["id"];
                        return setPrinterContextById(printerId);
                    }
                }
                return false;
            }

            /// <summary>
            /// Called by setPrinterContext with the matched printer's id, and its result becomes
            /// that method's return value.
            /// </summary>
            [JsonRpcMethod]
            public bool setPrinterContextById(string id)
            {
                return false;
            }

            /// <summary>
            /// Session whose handler setPrinterContext uses for the printer query.
            /// </summary>
            private string SessionId;
            private QueuePropertyBagResolver mOwner;
        }

        /// <summary>
        /// Backing store for queue properties; it is also the lock object for every read and write
        /// against it.
        /// </summary>
        private SettingStore mPropertyBag;
        /// <summary>
        /// JSON object keyed by the first path segment; plain reads fill it lazily and writes
        /// change it.
        /// </summary>
        private JsonValue mPropertyCache;
        private QPBExtras mQPBExtras;
        /// <summary>
        /// Session id passed to the JBus store and to the JBusBridge in the .fnz fallback of
        /// ResolveGet.
        /// </summary>
        private string mNativeSessionID;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public QueuePropertyBagResolver(
            UrlResolver a_resolver,
            string a_printerName,
            PrinterExtensionEventArgs a_printerContext,
            string a_sessionId,
            string a_nativeSessionID)
        {
            
            
// The cache starts as an empty object, so the first read of each key goes to the store.
mPropertyCache = new JsonValue(json_t.Object);
            mQPBExtras = new QueuePropertyBagResolver.QPBExtras(a_sessionId, this);

            mNativeSessionID = a_nativeSessionID;

            // A printer extension context wins over a printer name when both are given; with
            // neither, an empty store is used.
            if (a_printerContext != null)
            {
                mPropertyBag = new PrinterPropertyStore(a_printerContext.Queue.GetProperties());
            }
            else if (!string.IsNullOrEmpty(a_printerName))
            {
                mPropertyBag = new JBusSettingStore(a_printerName, a_nativeSessionID);
            }
            else
            {
                mPropertyBag = new NullSettingStore();
            }
            // Blocks on Wait until this fixed-URI read completes, so construction finishes only
            // after it.
            ResolveGet(new Uri("jbus://rpc/_jsonrpc/queueProps"), default(JsonValue)).Wait();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public override string[] Host()
        {
            return new[] { "queueProps" };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            return null;
        }

        /// <summary>
        /// A path with no segments returns an empty string without touching the store or the cache.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public override async Task<JsonValue> ResolveGet(Uri a_uri, JsonValue a_opt)
        {
            
            
var path = UrlJsonHelper.GetPathSegments(a_uri);
            if (path.Count == 0)
            {
                return (JsonValue)"";
            }

            // Only a query value of exactly "slice" leaves cached mode; any other "type" value
            // still reads through the cache.
            var getFullQueue = true;
            var opt = UrlJsonHelper.ParseQuery(a_uri);
            if (opt.ContainsKey("type") && opt["type"] == "slice")
            {
                getFullQueue = false;
            }

            if (getFullQueue)
            {
                // Each top-level key is loaded once, so later changes in the store are not seen
                // here until the key is written through ResolveSet.
                if (!mPropertyCache.ContainsKey(path.First()))
                {
                    string value;
                    lock (mPropertyBag)
                    {
                        value = mPropertyBag.GetValue(path.First());
                    }

                    // The key "ValueCollection" is always parsed, even when its raw value does not
                    // look enumerable.
                    if (JsonValue.isEnumerable(value) || (path.First() == "ValueCollection"))
                    {
                        var success = false;
                        
                        try
                        {
                            mPropertyCache[path.First()] = JsonValue.parse(value);
                            success = true;
                        }
                        catch (Exception)
                        {
                            FWLogger.Logger.Warning("Printer driver returned unparsable query: " + path.First());
                        }

                        // On a parse failure, the directory of the executing assembly is listed
                        // through JBus so the value can be recovered from a packaged .fnz file.
                        if (!success)
                        {
                            var path2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                            var jBus = new JBusBridge(mNativeSessionID);
                            var ret = (JsonValue)jBus.JCall("jbus.fileIo.readDir", new List<JSON> { new JSON(path2 + @"\") });
                            if (ret.ContainsKey("data"))
                            {
                                var data = ret["data"];
                                foreach (JsonValue i in data)
                                {
                                    var filename = (string)i;
                                    // Only the first .fnz file in the listing is used, because the
                                    // loop breaks after it whether or not a value was found.
                                    if (filename.EndsWith(".fnz"))
                                    {
                                        // The "pc/Printer details.json" entry is unzipped as text,
                                        // and that text is then loaded as XML.
                                        var fnz = (string)(JsonValue)jBus.JCall("jbus.fileIo.unzip",
                                            new List<JSON> { new JSON(path2 + @"\" + filename), new JSON("pc/Printer details.json") });
                                        var xdoc = new XmlDocument();
                                        xdoc.LoadXml(fnz);

                                        // Key "Foo" gives the query
                                        // "/printerDetails/queryPropertiesOutput/Foo//simpleResult/text()",
                                        // run with the second argument setting the default
                                        // namespace.
                                        var xpath = @"/printerDetails/queryPropertiesOutput/" + path.First() + "//simpleResult/text()";

                                        var node = xdoc.SelectSingleNodeNS(xpath, @"xmlns=""http://www.calvonix.com/fnz/printerDetails""");
                                        if (node == null) break;
                                        var e = (XmlElement)node;
                                        // Empty text leaves the key out of the cache, so the next
                                        // read tries the store again.
                                        if (e.InnerText.Length > 0)
                                        {
                                            mPropertyCache[path.First()] = JsonValue.parse(e.InnerText.Trim());
                                            FWLogger.Logger.Info("Unpacked parameters from Printer details.json: " + path.First());
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // we don't have any more structure as this point, so just return the blob instead
                        mPropertyCache[path.First()] = (JsonValue)value;
                    }
                }

                // The lookup uses the whole path, first segment included; path ["A","b"] returns
                // cache["A"]["b"], and a missing node yields an empty string.
                if (UrlJsonHelper.TryGetNestedValue(mPropertyCache, path, out var ctxobj))
                {
                    return ctxobj;
                }
                return (JsonValue)"";
            }
            else
            {
                // Slice reads skip the cache, so each call reads the current stored value under
                // the lock.
                string value;
                lock (mPropertyBag)
                {
                    value = mPropertyBag.GetValue(path.First());
                }
                if (JsonValue.isEnumerable(value))
                {
                    var returnObj = JsonValue.parse(value);
                    // The first segment is dropped because it already selected the stored value;
                    // path ["A","b"] returns field "b" of the parsed value of "A".
                    if (UrlJsonHelper.TryGetNestedValue(returnObj, path.GetRange(1, path.Count - 1), out var ctxobj))
                    {
                        return ctxobj;
                    }
                    return (JsonValue)"";
                }
                // A value that is not enumerable is returned raw, and any deeper path segments are
                // ignored.
                return (JsonValue)value;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public override async Task<JsonValue> ResolveSet(Uri a_uri, JsonValue a_data, JsonValue a_opt)
        {
            // With no path segments nothing is written, and false is returned.
            var path = UrlJsonHelper.GetPathSegments(a_uri);
            if (path.Count == 0)
            {
                return (JsonValue)false;
            }
            var cacheOnly = true;
            var queryContext = false;
            var opt = UrlJsonHelper.ParseQuery(a_uri);
            if (opt.ContainsKey("type") && opt["type"] == "slice")
            {
                cacheOnly = false;
            }

            // When "format=yaml" is set it takes precedence over "slice", and a_data is not used
            // at all.
            if (opt.ContainsKey("format") && opt["format"] == "yaml")
            {
                queryContext = true;
            }

            if (queryContext)
            {
                lock (mPropertyBag)
                {
                    // Copies the cached entry for the first segment, cast to a string, back into
                    // the store; the entry must already be cached.
                    mPropertyBag.SetValue(path.First(), (string)mPropertyCache[path.First()]);
                }
            }
            else if (cacheOnly)
            {
                // The default mode changes only the cache, so the store keeps its old value until
                // a slice or yaml write.
                mPropertyCache = UrlJsonHelper.SetNestedValue(mPropertyCache, path, a_data);
            }
            else
            {
                mPropertyCache = UrlJsonHelper.SetNestedValue(mPropertyCache, path, a_data);

                // update the PropertyBag too
                var dataForPBag = new JsonValue(json_t.Object);
                lock (mPropertyBag)
                {
                    try
                    {
                        // The current stored value is parsed first so that sibling fields next to
                        // the changed path survive the write.
                        var temp = mPropertyBag.GetValue(path.First());
                        if (JsonValue.isEnumerable(temp))
                        {
                            dataForPBag.Add(path.First(), JsonValue.parse(temp));
                        }
                        else
                        {
                            dataForPBag.Add(path.First(), new JsonValue(json_t.Object));
                        }
                    }
                    catch (Exception)
                    {
                        // If reading or parsing fails, the merge starts again from an empty
                        // object.
                        dataForPBag = new JsonValue(json_t.Object);
                    }
                    dataForPBag = UrlJsonHelper.SetNestedValue(dataForPBag, path, a_data);
                    // Only the top-level entry is stringified and stored, with the nested change
                    // merged inside it.
                    mPropertyBag.SetValue(path.First(), (string)dataForPBag[path.First()]);
                }
            }

            // Every path with at least one segment returns true here, whichever mode was used.
            return (JsonValue)true;
        }

    }
}
