/*
 * Serves JSON reads and writes for URIs on the user channel host, backed by one setting store
 * picked at construction. The first path segment names a stored property, and any deeper segments
 * address values inside that property's JSON. Reads load the property lazily into an in-memory
 * cache and answer from it, unless the query has byPass=true. Writes change the cache and,
 * depending on the byPass and cache query values, also persist the property. Before persisting,
 * UserSettings is run through the bus Update call, with the paths gathered in the current context
 * added to it.
 */
namespace MELLATEC
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using System.Windows;
    using System.Windows.Resources;
    using System.Threading.Tasks;

    using JBusType;
    using JBusCore;


    using Microsoft.Samples.Printing.PrinterExtension;
    using System.Printing;

    using FtProperty;
    using LORSAVAN;
    using SettingStores;
    using PrinterPropertyStores;
    using JBusDriverStores;
    using NullStores;
    using UrlJsonHelpers;
    using JsonValue = JBusType.json;
    public class UserPropertyBagResolver : UrlResolverHost
    {
        // [JBattery]+ : Resolver for userset property
        String uniqueFSSessionID;

        #region Members
        /// <summary>
        /// Backing store for all properties, also used as the lock object around every store
        /// access.
        /// </summary>
        SettingStore jobPB;

        // The job-properties
        JsonValue cache;

        // Current "context" for relative path based operations
        JsonValue currentContext;
        #endregion
        public UserPropertyBagResolver(UrlResolver a_resolver, string a_printerName, PrinterExtensionEventArgs a_printerContext, string notused, string a_nativeSessionID)
        {
            // Keyed by first path segment; an entry is loaded on its first cached read or replaced
            // by writes.
            cache = new JsonValue(json_t.Object);
            currentContext = new JsonValue(json_t.Null);
            uniqueFSSessionID = a_nativeSessionID;


            // A printer context takes precedence over a printer name, and with neither a null
            // store is used.
            if (a_printerContext != null)
            {
                jobPB = new PrinterPropertyStore(a_printerContext.UserProperties);
            }
            else if (!String.IsNullOrEmpty(a_printerName))
            {
                jobPB = new JBusDriverStore(a_printerName, a_nativeSessionID);
            }
            else
            {
                jobPB = new NullSettingStore();
            }

            // Support the "device" Print-Com property
            ResolveGet(new Uri("pb://" + FeatureTree.UserChannel.Host + "/ft/device"),null).Wait();
        }
        public override string[] Host()
        {
            return new[] { FeatureTree.UserChannel.Host };
        }
        /// <summary>
        /// No stream is offered for this host, so every call yields null.
        /// </summary>
        public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            return null;
        }
        public override async Task<JsonValue> ResolveGet(Uri a_uri, JsonValue a_opt)
        {
            List<string> path = UrlJsonHelper.GetPathSegments(a_uri);
            if (path.Count == 0)
            {
                // An empty path yields an empty string instead of a lookup.
                return "";
            }
            bool isCache = true;
            var dic = UrlJsonHelper.ParseQuery(a_uri);
            if (dic.ContainsKey("byPass") && dic["byPass"] == "true" )
            {
                isCache = false;
            }
            if (isCache)
            {
                if (!cache.ContainsKey(path.First()))
                {
                    lock (this.jobPB)
                    {
                        cache[path.First()] = getProperty(jobPB, path.First());
                    }
                }
                // The cache holds whole properties by name, so the full path is used:
                // [UserSettings, Color] looks up cache[UserSettings][Color]. A missing value
                // returns an empty string.
                if (UrlJsonHelper.TryGetNestedValue(cache, path, out JsonValue j))
                {
                    return j;
                }
                return "";
            }

            lock (this.jobPB)
            {
                JsonValue pDataJson = getProperty(jobPB, path.First());
                // The fresh value is the property itself, so the first segment is dropped:
                // [UserSettings, Color] reads Color from it.
                if (UrlJsonHelper.TryGetNestedValue(pDataJson, path.GetRange(1, path.Count - 1), out JsonValue rr))
                {
                    return rr;
                }
            }

            return "";
        }

        public override async Task<JsonValue> ResolveSet(Uri a_uri, JsonValue a_data, JsonValue a_opt)
        {
            List<string> path = UrlJsonHelper.GetPathSegments(a_uri);
          
            if (path.Count == 0)
            {
                return false;
            }

            var dic = UrlJsonHelper.ParseQuery(a_uri);
            // Without byPass=true the write only touches the cache.
            bool needUpdateProperty = true;
            if (dic.ContainsKey("byPass") && dic["byPass"] == "true")
            {
                needUpdateProperty = false;
            }
            bool cacheBool = false;
            if (dic.ContainsKey("cache") && dic["cache"] == "yes")
            {
                cacheBool = true;
            }
            // Trace: with no cache key, cacheBool is false and isCache is true. With cache=yes
            // both are true, and with any other cache value both are false.
            bool isCache = !cacheBool;
            if (dic.ContainsKey("cache"))
            {
                isCache = (dic["cache"] == "yes" ? true : false);
            }
            // Only an explicit non-yes cache value records the last segment in the context used
            // for DevelopedPath.
            if (!isCache && !cacheBool)
            {
                currentContext.push_back(path.Last());
            }
            // With cache=yes the already cached property is flushed to the store and a_data is
            // ignored. Both flags are true here, so DevelopedPath is appended and the bus Update
            // result is what gets stored.
            if (cacheBool)
            {
                JsonValue cached = cache[path.First()];
                if (isCache)
                {
                    appendDevelopedPath(cached);
                    var jBusBridge = new JBusBridge(this.uniqueFSSessionID);
                    cached = (JsonValue)jBusBridge.JCall(Constants.Value.Update, cached.asJSON(), Constants.Value.SJ);
                }
                lock (this.jobPB)
                {
                    jobPB.SetValue(path.First(), (string)cached);
                }
                return true;
            }
            if (needUpdateProperty)
            {
                cache = UrlJsonHelper.SetNestedValue(cache, path, a_data);
            }
            else
            {
                // With byPass=true the cache is changed and the stored value is merged as well.
                cache = UrlJsonHelper.SetNestedValue(cache, path, a_data);
                lock (this.jobPB)
                {
                    JsonValue jDataOrig = new JsonValue(json_t.Object);
                    string origPropValue;
                    // Rebuilds {name: stored value} so SetNestedValue can use the full path. A
                    // non-JSON or unreadable stored value starts from an empty object.
                    try
                    {
                        origPropValue = jobPB.GetValue(path.First());
                        if (JsonValue.isEnumerable(origPropValue))
                        {
                            jDataOrig.Add(path.First(), JsonValue.parse(origPropValue));
                        }
                        else
                        {
                            jDataOrig.Add(path.First(), new JsonValue(json_t.Object));
                        }
                    }
                    catch (Exception)
                    {
                        jDataOrig = new JsonValue(json_t.Object);
                    }
                    jDataOrig = UrlJsonHelper.SetNestedValue(jDataOrig, path, a_data);
                    JsonValue origPath = jDataOrig[path.First()];
                    // Only UserSettings goes through the bus, and DevelopedPath is added only when
                    // cache had a non-yes value.
                    if (path.First() == "UserSettings")
                    {
                        if (!isCache)
                        {
                            appendDevelopedPath(origPath);
                        }
                        var jBusBridge = new JBusBridge(this.uniqueFSSessionID);
                        jDataOrig[path.First()] = (JsonValue)jBusBridge.JCall(Constants.Value.Update, origPath.asJSON(), Constants.Value.SJ);
                    }
                    // The top-level property is stored in its string form.
                    jobPB.SetValue(path.First(), (string)jDataOrig[path.First()]);
                }
            }

            return true;
        }

        // Adds the paths of the current context to the "DevelopedPath" list of the settings
        private void appendDevelopedPath(JsonValue a_settings)
        {
            // An existing list gains each context entry not already present: context [Color,
            // Duplex] with list [Color] becomes [Color, Duplex].
            if (a_settings.ContainsKey("DevelopedPath"))
            {
                JsonValue li = a_settings["DevelopedPath"];
                foreach (JsonValue t in currentContext)
                {
                    String pathS = t.ToUTF8();
                    if (!li.Exists(pathS))
                    {
                        li.push_back(pathS);
                    }
                }
                a_settings["DevelopedPath"] = li;
            }
            else
            {
                // Without a list, one is started from the context plus the literal entry
                // DevelopedPath.
                a_settings["DevelopedPath"] = currentContext;
                a_settings["DevelopedPath"].push_back("DevelopedPath");
            }
        }

        // Reads a property from the store and lets the bus process it where needed
        private JsonValue getProperty(SettingStore a_store, string a_name)
        {
            JsonValue result;
            string value = a_store.GetValue(a_name);
            // Values that parse as JSON containers become JSON, and other values stay plain
            // strings.
            if (JsonValue.isEnumerable(value))
            {
                result = JsonValue.parse(value);
            }
            else
            {
                result = value;
            }
            // An object carrying a Develop key is replaced by the bus Update result, called with
            // GJ where writes use Constants.Value.SJ.
            if (result.getType() == json_t.Object && result.ContainsKey("Develop"))
            {
                var jBusBridge = new JBusBridge(this.uniqueFSSessionID);
                result = (JsonValue)jBusBridge.JCall(Constants.Value.Update, result.asJSON(), "GJ");
            }
            return result;
        }

    }
}
