/*
 * Holds a transition as two maps: one from each feature to its string value, and one from each
 * feature to per-option enabled flags. The constructor reads them from the "features" and
 * "options" members of a json object, and ToJson rebuilds an object with those same two members.
 */
using System.Collections.Generic;
using JBusType;

namespace LORSAVAN
{
    public class JsonTransition
    {
        private Dictionary<string, string> m_features;
        private Dictionary<string, Dictionary<string, bool>> m_options;

        public Dictionary<string, string> Features
        {
            get { return m_features; }
            set { m_features = value; }
        }

        public Dictionary<string, Dictionary<string, bool>> Options
        {
            get { return m_options; }
            set { m_options = value; }
        }

        public JsonTransition(json a_val)
        {
            Features = new Dictionary<string, string>();
            Options = new Dictionary<string, Dictionary<string, bool>>();
            json features = a_val["features"];
            foreach (jsonPair item in features)
            {
                // Each value is cast to string, and Dictionary.Add throws if a key repeats.
                Features.Add(item.key, (string)item.value);
            }

            json options = a_val["options"];
            foreach (jsonPair item in options)
            {
                Dictionary<string, bool> op = new Dictionary<string, bool>();
                json m = item.value;
                // Options is nested, so {"options": {"f": {"a": true}}} yields Options["f"]["a"]
                // == true.
                foreach (jsonPair option in m)
                {
                    op.Add(option.key, (bool)option.value);
                }
                Options.Add(item.key, op);
            }
        }

        public json ToJson()
        {
            json res = new json(json_t.Object);
            json opt = new json(json_t.Object);
            foreach (var item in Options)
            {
                // Each inner dictionary is converted through the object constructor. An empty
                // Options map still yields an empty "options" object.
                opt[item.Key] = new json((object)item.Value);
            }

            res["features"] = new json((object)Features);
            res["options"] = opt;
            return res;
        }
    }

}
