/*
 * Puts one string-keyed interface over several property sources for reading, writing and testing
 * properties. DriverPropertyBagProxy and UserPropertyBagProxy forward every key unchanged to an
 * IPrinterPropertyBag, and they treat any exception from GetString as a missing key.
 * LoadedPropertyBagProxy instead asks its PropertyLoader to fill a JSON cache, then walks that
 * cache one '/'-separated part at a time. Its writes change only the cache. Callers such as the
 * resolver hold a proxy without knowing which source sits behind it.
 */
using Microsoft.Samples.Printing.PrinterExtension.Types;
using LORSAVAN;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace MELLATEC
{
    public abstract class PropertyBagProxy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PropertyBagProxy() { }

        public abstract string getString(string key);
        public abstract void setString(string key, string val);
        /// <summary>
        /// Reports whether getString would find the key, not whether the stored value is a string.
        /// </summary>
        public abstract bool hasString(string key);
    }

    /// <summary>
    /// This is a class we are using to test how we could
    /// broker between the PropertyBag and
    /// the PropertyCache. This is a rudimental implementation
    /// that uses an internal JO to emulate what we want our property
    /// broker to look like. This will evolve as our operational
    /// needs evolve.
    /// </summary>
    public class LoadedPropertyBagProxy : PropertyBagProxy
    {
        /// <summary>
        /// Supplies both the path splitting and the cache that getString, setString and hasString
        /// walk.
        /// </summary>
        PropertyLoader m_LoaderImpl;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LoadedPropertyBagProxy(PropertyLoader a_loader) { m_LoaderImpl = a_loader; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string getString(string a_uriPath)
        {
            string value = "";
            m_LoaderImpl.loadPropertiesToCache(a_uriPath);
            int cachedParts = 0;
            // The cache is fetched only after loading, because a loader may replace its cache
            // object while it loads. A reference taken earlier could point at the discarded
            // object.
            JBusType.json tmpJsonPathObject = m_LoaderImpl.getCache();

            List<string> parts = new List<string>();
            parts = m_LoaderImpl.getParts(a_uriPath);

            // Descends while the current node is a JSON object holding the next part, counting
            // matched parts. A missing key or a non-object node ends the walk early.
            for (int i = 0; i < parts.Count; i++)
            {
                if (!(tmpJsonPathObject.getType() == JBusType.json_t.Object && tmpJsonPathObject.ContainsKey(parts[i])))
                    break;
                cachedParts++;
                tmpJsonPathObject = tmpJsonPathObject[parts[i]];
            }

            // Only a full match yields a value. With a cache of {"a":{"b":"x"}}, /a/b gives "x",
            // /a gives {"b":"x"} as JSON text, and /a/c stops after one part and returns "". A key
            // with no '/' splits to no parts, so it returns the whole cache.
            if (cachedParts == parts.Count)
            {
                if (tmpJsonPathObject.getType() == JBusType.json_t.String)
                    value = (string)tmpJsonPathObject;
                else
                    value = tmpJsonPathObject.stringify(false);
            }



            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void setString(string a_uriPath, string val)
        {
            // Writes into the cache without loading first. Nothing here sends the value on to the
            // loader's source.
            JBusType.json obj = m_LoaderImpl.getCache();
            JBusType.json tmpParent = obj;
            bool setPath = true;
            List<string> parts = m_LoaderImpl.getParts(a_uriPath);

            // tmpParent trails obj by one level. Existing keys are followed until the first
            // missing one. From then on setPath stays false and each remaining part gets a new
            // empty object, so Add never meets an existing key.
            for (int i = 0; i < parts.Count; i++)
            {
                tmpParent = obj;
                if (setPath && obj.ContainsKey(parts[i]))
                    obj = obj[parts[i]];
                else
                {
                    setPath = false;
                    obj.Add(parts[i], new JBusType.json(JBusType.json_t.Object));
                    obj = obj[parts[i]];
                }
            }
            // Replaces the object found or made for the last part with the string. For /a/b on an
            // empty cache, the loop builds {"a":{"b":{}}} and this line turns it into
            // {"a":{"b":"x"}}. An empty parts list makes the index -1, which throws.
            tmpParent[parts[parts.Count - 1]] = val;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool hasString(string a_uriPath)
        {
            m_LoaderImpl.loadPropertiesToCache(a_uriPath);
            int cachedParts = 0;
            JBusType.json tmpJsonPathObject = m_LoaderImpl.getCache();

            List<string> parts = new List<string>();
            parts = m_LoaderImpl.getParts(a_uriPath);

            for (int i = 0; i < parts.Count; i++)
            {
                if (!(tmpJsonPathObject.getType() == JBusType.json_t.Object && tmpJsonPathObject.ContainsKey(parts[i])))
                    break;
                cachedParts++;
                tmpJsonPathObject = tmpJsonPathObject[parts[i]];
            }

            // True for any fully matched path whatever the value's type, and true for an empty
            // parts list.
            bool ret = (cachedParts == parts.Count);

            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public JBusType.json getCache()
        {
            // Returns the loader's current cache object, which a later load may replace.
            JBusType.json obj = m_LoaderImpl.getCache();
            return obj;
        }

        //accessor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PropertyLoader getLoader()
        {
            return m_LoaderImpl;
        }
    }
    public class DriverPropertyBagProxy : PropertyBagProxy
    {
        private IPrinterPropertyBag dpb;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DriverPropertyBagProxy(IPrinterPropertyBag a_bag) { dpb = a_bag; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string getString(string a_uriPath)
        {
            // Passes the key through unchanged; exceptions from the bag reach the caller.
            string json = dpb.GetString(a_uriPath);
            return json;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void setString(string a_uriPath, string val)
        {
            dpb.SetString(a_uriPath, val);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool hasString(string a_uriPath)
        {
            try
            {
                // The value is discarded; only whether GetString throws decides the answer, so any
                // failure counts as absent.
                dpb.GetString(a_uriPath);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    
   
    /// <summary>
    /// Uses the same pass-through logic as DriverPropertyBagProxy, over whichever bag the caller
    /// supplies.
    /// </summary>
    public class UserPropertyBagProxy : PropertyBagProxy
    {
        private IPrinterPropertyBag upb;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserPropertyBagProxy(IPrinterPropertyBag a_bag) { upb = a_bag; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string getString(string a_uriPath)
        {
            string json = upb.GetString(a_uriPath);
            return json;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void setString(string a_uriPath, string val)
        {
            upb.SetString(a_uriPath, val);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool hasString(string a_uriPath)
        {
            try
            {
                upb.GetString(a_uriPath);
                return true;
            }
            catch
            {
                return false;
            }

        }
    }
}
