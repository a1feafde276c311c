/*
 * Exposes a native state machine of features and options as JSON-RPC methods under a namespace
 * that defaults to "SM". Every native call goes through one JBusBridge bound to the native session
 * inside lock(this), so calls from one instance do not overlap. Several replies are reshaped
 * through JsonTransition into objects with features and options members. Three caches avoid repeat
 * calls: the initial transition used by setInitialValues and setInitialState, the initial state
 * for getInitialState, and per-feature option lists. Only the first cache is cleared, by
 * resetState and reload.
 */
using System;
using System.Collections.Generic;
using JBusType;
using JBusCore;
using RenneRa;


namespace LORSAVAN
{
    //extend jsonrpc servcie
    public class StateMachine : JsonRpcService
    {
        private JBusBridge m_jbus;
        /// <summary>
        /// Cache for getInitialState. An empty object means it has not been fetched yet.
        /// </summary>
        private json m_featuremap;
        /// <summary>
        /// Per-feature cache of SM_getFeatureOptions replies, filled on first request and never
        /// cleared in this class.
        /// </summary>
        private json m_featureoptionsmap;

        private string m_nativeSessionID;

        /// <summary>
        /// The cached initial transition of this instance's native session; a reset or reload
        /// clears it.
        /// </summary>
        private JsonTransition m_fmJsonTransition;

        public StateMachine(string a_jsonrpcSessionId, string a_nativeSessionID, string a_ns = "SM")
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            m_featureoptionsmap = new json(json_t.Object);
            m_featuremap = new json(json_t.Object);

            m_nativeSessionID = a_nativeSessionID;
            m_jbus = new JBusBridge(m_nativeSessionID);
        }

        public bool resetState(bool a_force)
        {
            // The cache is cleared before the lock is taken. The method returns true unless JCall
            // throws, whatever the native reply.
            m_fmJsonTransition = null;
            lock (this)
            {
                m_jbus.JCall("SM_resetState", new List<JSON> { new JSON(a_force) });
            }
            return true;
        }


        [JsonRpcMethod]
        public bool loadRules(string fname, string name, string version)
        {
            bool ret = false;
            lock (this)
            {
                try
                {
                    // Any exception from the native call is reported as false; otherwise the
                    // reply's boolean is returned.
                    ret = m_jbus.JCall("SM_loadRules",
                        new List<JSON> { new JSON(fname), new JSON(name), new JSON(version) }).asBool();
                }
                catch
                {
                    return false;
                }
            }
            return ret;
        }

        [JsonRpcMethod]
        public json setInitialValues()
        {
            lock (this)
            {

                // A cached transition is re-serialized through ToJson, while the first call
                // returns the raw reply. Later calls therefore carry only the features and options
                // members.
                if (m_fmJsonTransition != null)
                {
                    return m_fmJsonTransition.ToJson();
                }
                json tr = (json)m_jbus.JCall("SM_getInitialState");
                m_fmJsonTransition = new JsonTransition(tr);
                return tr;
            }
        }

        [JsonRpcMethod]
        public json setInitialStateForPlugin(string plugin)
        {
            json tr;
            lock (this)
            {

                tr = (json)m_jbus.JCall("SM_getInitialStateForPlugin", new List<JSON> { new JSON(plugin) });
            }
            return tr;
        }

        /// <summary>
        /// Shared by setValue and setInitialState. It sends the whole map as a single argument to
        /// SM_setValues and parses the reply outside the lock.
        /// </summary>
        private JsonTransition applyValues(Dictionary<string, JSON> vals)
        {
            json tr;
            lock (this)
            {
                tr = (json)m_jbus.JCall("SM_setValues", new List<JSON> { new JSON(vals) });
            }
            return new JsonTransition(tr);
        }

        [JsonRpcMethod]
        public json setValue(Dictionary<string, JSON> vals)
        {
            return applyValues(vals).ToJson();
        }

        [JsonRpcMethod]
        public json filterSetValue(Dictionary<string, JSON> input)
        {
            json res;
            lock (this)
            {
                res = (json)m_jbus.JCall("SM_setValues",
                    new List<JSON> { new JSON(input) });
            }
            JsonTransition transition = new JsonTransition(res);
            return transition.ToJson();
        }

        /// <summary>
        /// Not marked as a JSON-RPC method. It sends the feature and value as two separate
        /// arguments rather than one map, and returns the reply without parsing.
        /// </summary>
        public json setValue(string feature, string value)
        {
            json tr;
            lock (this)
            {
                tr = (json)m_jbus.JCall("SM_setValues", new List<JSON>
                { new JSON(feature), new JSON(value) });
            }
            return tr;
        }

        [JsonRpcMethod]
        public string getValue(string feature)
        {
            json tr;
            lock (this)
            {
                tr = (json)m_jbus.JCall("SM_getValue",
                    new List<JSON> { new JSON(feature) });
            }
            return (string)tr;
        }

        [JsonRpcMethod]
        public bool getEnabled(string feature, string option)
        {
            json tr;
            lock (this)
            {
                tr = (json)m_jbus.JCall("SM_getEnabled",
                    new List<JSON> { new JSON(feature), new JSON(option) });
            }
            return (bool)tr;
        }

        [JsonRpcMethod]
        public json getFeatureOptions(string feature)
        {
            // The cache check runs outside the lock. On a miss the reply is stored under the
            // feature name, so a second getFeatureOptions("f") returns the stored json without a
            // native call.
            if (m_featureoptionsmap.ContainsKey(feature))
            {
                return m_featureoptionsmap[feature];
            }
            lock (this)
            {
                m_featureoptionsmap[feature] = (json)m_jbus.JCall("SM_getFeatureOptions", new List<JSON>
                { new JSON(feature) });
            }
            return m_featureoptionsmap[feature];
        }

        [JsonRpcMethod]
        public json getFeaturesByPlugin(string plugin)
        {
            json res = new json(json_t.Array);
            json a;
            lock (this)
            {
                a = (json)m_jbus.JCall("SM_getFeaturesByPlugin", new List<JSON> { new JSON(plugin) });
                // Items are copied one by one into a fresh array while the lock is still held.
                foreach (json item in a)
                {
                    res.push_back(item);
                }
            }
            return res;
        }

        [JsonRpcMethod]
        public json getFeaturesByAnnotation(string annotation, string val)
        {
            json res = new json(json_t.Array);
            json a;
            lock (this)
            {
                a = (json)m_jbus.JCall("SM_getFeaturesByAnnotation", new List<JSON> 
                { new JSON(annotation), new JSON(val) });
                foreach (json item in a)
                {
                    res.push_back(item);
                }
            }
            return res;
        }
        [JsonRpcMethod]
        public json getRestoreFeatures(string plugin)
        {
            // Appends the results of two queries on the "restorable" annotation in order: first
            // features marked "true", then those marked with the plugin name. No duplicates are
            // removed.
            json a, res = new json(json_t.Array);
            lock (this)
            {
                a = (json)m_jbus.JCall("SM_getFeaturesByAnnotation", new List<JSON> 
                { new JSON("restorable"), new JSON("true") });
                foreach (json item in a)
                {
                    res.push_back(item);
                }
                a = (json)m_jbus.JCall("SM_getFeaturesByAnnotation", new List<JSON> 
                { new JSON("restorable"), new JSON(plugin) });
                foreach (json item in a)
                {
                    res.push_back(item);
                }

            }
            return res;
        }

        [JsonRpcMethod]
        public json getInitialState()
        {
            // An empty object counts as not cached, so if the native initial state is empty, each
            // call queries again.
            if (m_featuremap.Count() != 0)
            {
                return m_featuremap;
            }
            lock (this)
            {
                m_featuremap = (json)m_jbus.JCall("SM_getInitialState", new List<JSON>());

            }
            return m_featuremap;
        }

        [JsonRpcMethod]
        public json setInitialState(IList<JSON> features)
        {
            // Reads the transition cached by setInitialValues, so that method must run first;
            // otherwise m_fmJsonTransition is null and accessing Features throws. Requested names
            // missing from the cached features are skipped. For example, ["a","x"] with cached
            // {a:"1"} sends only {a:"1"}.
            Dictionary<string, string> fmap = new Dictionary<string, string>();
            string v;
            foreach (JSON item in features)
            {
                v = item.asString();
                if (m_fmJsonTransition.Features.ContainsKey(v))
                {
                    fmap[v] = m_fmJsonTransition.Features[v];
                }
            }
            // fmap is converted through json into the Dictionary<string, JSON> that applyValues
            // expects.
            JsonTransition transition = applyValues((new json(fmap)).asObject());
            // The reported features are replaced by the requested known ones and their initial
            // values, while the options come from the native reply.
            transition.Features = fmap;
            return transition.ToJson();
        }

        [JsonRpcMethod]
        public json getFeatureMap()
        {
            json a;
            lock (this)
            {
                a = (json)m_jbus.JCall("SM_getFeatures", new List<JSON>());

            }
            JsonTransition transition = new JsonTransition(a);
            return transition.ToJson();
        }

        [JsonRpcMethod]
        public json transGetAll(Dictionary<string, JSON> input)
        {
            json res;
            lock (this)
            {
                res = (json)m_jbus.JCall("SM_getAll",
                    new List<JSON> { new JSON(input) });
            }
            JsonTransition transition = new JsonTransition(res);
            return transition.ToJson();
        }

        [JsonRpcMethod]
        public bool reload()
        {
            json res;
            lock (this)
            {
                // Clearing inside the lock makes the next setInitialValues fetch a fresh
                // transition. The getInitialState and feature-option caches are kept.
                m_fmJsonTransition = null;
                res = (json)m_jbus.JCall("SM_reload");
            }
            return (bool)res;
        }

        [JsonRpcMethod]
        public bool createDatabase(string filepath, json features)
        {
            lock (this)
            {
                // features is passed through unchanged. The method returns true unless the call
                // throws, and the native reply is ignored.
                m_jbus.JCall("SM_createDatabase",
                    new List<JSON> { new JSON(filepath), (JSON)features });
            }
            return true;
        }
    }
}
