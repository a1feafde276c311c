/*
 * Fills a JSON cache whose top-level keys are the first part of a '/'-separated path, drawing on
 * several property sources. PropertyLoader holds the cache and splits paths. Each subclass
 * overrides loadPropertiesToCache to fetch one top-level entry on demand, or in FileUPBLoader's
 * case the whole source at once. The sources are spooler bridge calls, a queue or user property
 * bag, a registry bridge call, or a file read through the session handler. Text that looks like
 * JSON is parsed, and other text is stored as a plain string. LoadedPropertyBagProxy loads before
 * it reads getCache, so its lookups see what these loaders have fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneRa;
using JBusType;
using LORSAVAN;
using System.Text;
using System.Management;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Bundle;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using System.Runtime.CompilerServices;

namespace MELLATEC
{
    public class PropertyLoader
    {
        // Bridge commands of the property sources, and the prefix of the driver's own keys.
        protected const string PROPERTIES_API = "PROPERTIES_API";
        protected const string PRINTERSPOOLER = "PRINTERSPOOLER";
        protected const string PRINTERQPBSPSPOOLER = "PRINTERQPBSPSPOOLER";
        protected const string GETFROMREGISTRY = "GETFROMREGISTRY";
        protected const string ROOT = "/";

        /// <summary>
        /// Public and replaceable: the subclasses adopt a caller-supplied object here, and
        /// FileUPBLoader swaps the object out entirely on its first load.
        /// </summary>
        public json m_cache;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PropertyLoader() { m_cache = new json(json_t.Object); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual List<string>
        getParts(string a_uriPath)
        {
            // Drops everything before the first '/'. For example, "/a/b" gives [a, b], "/" gives
            // [""], and "//k" gives ["", k]. A plain "a" gives an empty list, which makes parts[0]
            // throw in the loaders that index it.
            List<string> parts = a_uriPath.Split(new[] { '/' }).ToList();
            parts.RemoveAt(0);
            return parts;
        }


        ///<summary>
        ///Loads JsonObject from resource
        ///INPUT : a_uriPath - specifies path to JsonObject to load
        ///OUTPUT: none
        ///</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void
        loadPropertiesToCache(string a_uriPath)
        {
        }


        ///<summary>
        /// Returns the current JsonObject cache
        ///INPUT : none
        ///OUTPUT: the cache, as a JsonObject
        ///</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual json getCache()
        {
            return m_cache;
        }

    }

    public class PrintSpoolerQPBLoader : PropertyLoader
    {
        private string sessionId = "";
        private string printerName ;

        private readonly JBusCore.JBusBridge sm_bridge = new JBusCore.JBusBridge("");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrintSpoolerQPBLoader(string a_printerName, string a_sessionId, json a_cache) { m_cache = a_cache; sessionId = a_sessionId; printerName = a_printerName; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void loadPropertiesToCache(string a_uriPath)
        {
            List<string> parts = getParts(a_uriPath);

            // Each top-level entry is fetched once; a cached key skips every bridge call. This
            // check runs before the try, so a path with no parts throws out of the method.
            if (m_cache.ContainsKey(parts[0]))
                return;


            RenneRa.Handler handler = RenneRa.Handler.GetSessionHandler(sessionId);

            try
            {
                // The bulk property list is fetched only while the cache is completely empty.
                if (m_cache.Count() == 0)
                {
                    json line = (json)sm_bridge.JCall(PROPERTIES_API, printerName);

                    foreach (jsonPair ele in line)
                    { 
                        // A non-empty key k is stored as "/k", and an empty key is kept as it is.
                        // getParts never yields a part containing '/', so these entries cannot
                        // collide with the names stored under parts[0] below.
                        if (ele.key == "")
                            m_cache[ele.key] = ele.value;
                        else
                            m_cache[ROOT + ele.key] = ele.value;
                    }    
                }

                // Named entries come from the per-name spooler call. An empty first part, as from
                // "/", instead takes the "" member of another spooler call's whole JSON reply.
                if (parts[0] != "")
                {
                    json SpoolerLine = (json)sm_bridge.JCall(PRINTERSPOOLER, printerName, parts[0]);

                    // A non-string or empty reply stores nothing, so the next load for that name
                    // asks the bridge again.
                    if (SpoolerLine.getType() == json_t.String && (string)SpoolerLine != "")
                    {
                        m_cache[parts[0]] = json.parse((string)SpoolerLine);
                    }
                } else
                {
                    json Spoolerline = (json)sm_bridge.JCall(PRINTERQPBSPSPOOLER, printerName);

                    if (Spoolerline.getType() == json_t.String && (string)Spoolerline != "")
                    {
                        m_cache[parts[0]] = (json.parse((string)Spoolerline))[""];
                    }
                }
                

            }
            catch
            {
                // Any bridge or parse failure is logged and swallowed. Entries stored before the
                // failure stay in the cache.
                FWLogger.Logger.Error("", "", "QPBLOADER", "loadPropertiesToCache", 93);
            }
        }



    }
    public class QueuePropertyBagLoader : PropertyLoader
    {
        private IPrinterPropertyBag m_QPB;

        //constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueuePropertyBagLoader(IPrinterPropertyBag a_bag, json a_cache)
        {
            m_cache = a_cache;
            m_QPB = a_bag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void loadPropertiesToCache(string a_uriPath)
        {
            List<string> parts = getParts(a_uriPath);

            if (!m_cache.ContainsKey(parts[0]))
            {
                //gets entire object from QPB, not just part
                string line = m_QPB.GetString(parts[0]);

                // GetString sits outside the try, so a failure to read the bag propagates. Only
                // parsing failures fall back to caching the raw text; Add is reached only for keys
                // the ContainsKey guard found missing.
                try
                {
                    // Text that isEnumerable accepts is parsed into JSON; anything else is cached
                    // as a string.
                    if (json.isEnumerable(line))
                        m_cache.Add(parts[0], json.parse(line));
                    else
                        m_cache.Add(parts[0], line);
                }
                catch (Exception e)
                {
                    m_cache.Add(parts[0], line);
                }
            }
        }

    }
    public class UserPropertyBagLoader : PropertyLoader
    {
        private IPrinterPropertyBag m_UPB;
        private string sessionId;
        private Handler handler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserPropertyBagLoader(IPrinterPropertyBag a_bag, json a_cache, string a_sessionId) { m_cache = a_cache; m_UPB = a_bag; sessionId = a_sessionId; handler = RenneRa.Handler.GetSessionHandler(a_sessionId); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void loadPropertiesToCache(string a_uriPath)
        {
            List<string> parts = getParts(a_uriPath);

            if (!m_cache.ContainsKey(parts[0]))
            {
                string line = m_UPB.GetString(parts[0]);

                try
                {

                    if (json.isEnumerable(line))
                    {
                        json obj = json.parse(line);
                        // Parsed values pass through the session handler's decryptObject call
                        // before being cached. If parsing or that call throws, the raw text is
                        // cached instead.
                        obj = handler.JCall("JBus.PrintServerAPI.PrintServerAPI.decryptObject", new object[] { obj, "Sage@1983P" });
                        m_cache.Add(parts[0], obj);
                    }
                    else
                        m_cache.Add(parts[0], line);
                }
                catch (Exception e)
                {
                    m_cache.Add(parts[0], line);
                }
            }

        }

        //accessor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPrinterPropertyBag getPropertyBag()
        {
            return m_UPB;
        }

    }
    public class FileUPBLoader : PropertyLoader
    {
        string sessionId = "";
        bool loaded = false;
        Handler handler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileUPBLoader(string a_sessionId, json a_cache) { m_cache = a_cache; sessionId = a_sessionId; handler = RenneRa.Handler.GetSessionHandler(sessionId); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void loadPropertiesToCache(string a_uriPath)
        {
            List<string> parts = getParts(a_uriPath);
            if (!loaded) // only load it entirely once because it's file property bag
            {
                // The first load reads a fixed customization file as UTF-8 through the session
                // handler, whatever path was requested.
                Handler userHandler = Handler.GetSessionHandler(sessionId);
                m_cache = userHandler.JCall("content.file.readAll", new object[]{
                    "C:/FW5/Customization/MainLayout.fjson",
                    "utf8"
                });
                // The read result is passed through decryptObject and then replaces m_cache
                // outright, discarding the object given to the constructor. Callers must call
                // getCache after loading to see the loaded data.
                m_cache = userHandler.JCall("JBus.PrintServerAPI.PrintServerAPI.decryptObject", new object[]{
                    m_cache,
                    "Sage@1983P"
                });
                // Set only after both calls succeed. If either call throws, the exception
                // propagates and the next load tries again.
                loaded = true;
            }
        }
    }

    public class RegistryUPBLoader : PropertyLoader
    {
        private string sessionId = "";
        private string printerName = "";

        private readonly JBusCore.JBusBridge sm_bridge = new JBusCore.JBusBridge("");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegistryUPBLoader(string a_sessionId, json a_cache, string a_printerName) { m_cache = a_cache; sessionId = a_sessionId; printerName = a_printerName; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void loadPropertiesToCache(string a_uriPath)
        {
            List<string> parts = getParts(a_uriPath);

            // The registry bridge is asked only for top-level keys not yet cached, with the
            // printer name and that key as arguments.
            if (!m_cache.ContainsKey(parts[0]))
            {
                // The bridge call and the string cast sit outside the try, so their failures
                // propagate. Only parse failures fall back to caching the raw string.
                string Line = (string)(json)sm_bridge.JCall(GETFROMREGISTRY, new List<JBusType.JSON>() { printerName, parts[0] });
                try
                {
                    if (json.isEnumerable(Line))
                        m_cache.Add(parts[0], json.parse(Line));
                    else
                        m_cache.Add(parts[0], Line);
                }
                catch (Exception e)
                {
                    m_cache.Add(parts[0], Line);
                }
            }
        }
    }
}
