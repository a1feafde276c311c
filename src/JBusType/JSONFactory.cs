/*
 * Lets callers build JSON trees through uint handles instead of object references. Values, lists
 * and dictionaries each have their own map and counter starting at 0, so a handle is unique only
 * within one map, and no entry is ever removed. A typical order is to create handles, fill lists
 * and dictionaries with registered values, and then attach a list or dictionary to a value handle
 * with setJSONArray or setJSONObject.
 */
using System.Collections.Generic;

namespace JBusType
{
    public sealed class JSONFactory
    {
        private Dictionary<uint, JSON> m_jsonLists;

        private Dictionary<uint, List<JSON>> m_jsonArrayList;

        private Dictionary<uint, Dictionary<string, JSON>> m_jsonObjectList;

        private uint idx_j;

        private uint idx_array;

        private uint idx_object;

        public JSONFactory()
        {
        }

        /// <summary>
        /// Registers a new Null value and returns its handle. The map is created on first use.
        /// </summary>
        public uint getJSON()
        {
            if (m_jsonLists == null)
            {
                m_jsonLists = new Dictionary<uint, JSON>();
            }

            uint result = idx_j;
            m_jsonLists.Add(idx_j, new JSON());
            idx_j += 1u;
            return result;
        }

        public uint appendJSON(JSON j)
        {
            if (m_jsonLists == null)
            {
                m_jsonLists = new Dictionary<uint, JSON>();
            }

            uint result = idx_j;
            m_jsonLists.Add(idx_j, j);
            idx_j += 1u;
            return result;
        }

        /// <summary>
        /// An unknown handle throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public JSON getJSON(uint a_idx)
        {
            return m_jsonLists[a_idx];
        }

        /// <summary>
        /// Builds a value without registering it. With stringType, a null becomes "", so the result
        /// is an empty String rather than Null.
        /// </summary>
        public JSON createJSONValue(object a_val, bool stringType)
        {
            JSON value = new JSON();
            if (stringType && a_val == null)
            {
                a_val = "";
            }

            value.setValue(a_val);
            return value;
        }

        public void setJSONValue(uint a_idx, object a_val)
        {
            m_jsonLists[a_idx].setValue(a_val);
        }

        public void setJSONString(uint a_idx, object a_val)
        {
            if (a_val == null)
            {
                a_val = "";
            }

            m_jsonLists[a_idx].setValue(a_val);
        }

        public uint getJSONArray()
        {
            if (m_jsonArrayList == null)
            {
                m_jsonArrayList = new Dictionary<uint, List<JSON>>();
            }

            uint result = idx_array;
            m_jsonArrayList.Add(idx_array, new List<JSON>());
            idx_array += 1u;
            return result;
        }

        public void appendJSONArray(uint a_arrayIdx, uint a_jIdx)
        {
            m_jsonArrayList[a_arrayIdx].Add(m_jsonLists[a_jIdx]);
        }

        public void setJSONArray(uint a_idx, uint a_arrayidx)
        {
            // The JSON keeps a reference to the registered list, so values appended to that list
            // handle afterwards still show up in it.
            m_jsonLists[a_idx].setValue(m_jsonArrayList[a_arrayidx]);
        }

        public uint getJSONObject()
        {
            if (m_jsonObjectList == null)
            {
                m_jsonObjectList = new Dictionary<uint, Dictionary<string, JSON>>();
            }

            uint result = idx_object;
            m_jsonObjectList.Add(idx_object, new Dictionary<string, JSON>());
            idx_object += 1u;
            return result;
        }

        public void appendJSONObject(uint a_objIdx, string key, uint a_jIdx)
        {
            // Dictionary.Add throws ArgumentException if key is already present in that object.
            m_jsonObjectList[a_objIdx].Add(key, m_jsonLists[a_jIdx]);
        }

        public void setJSONObject(uint a_idx, uint a_objidx)
        {
            m_jsonLists[a_idx].setValue(m_jsonObjectList[a_objidx]);
        }
    }
}
