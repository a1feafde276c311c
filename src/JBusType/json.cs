using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace JBusType
{
    /// <summary>
    /// Handle on one JSON node, in the same format as the native JBusType::json. Handles share
    /// nodes: an indexer result is the child node itself, so writing through it changes the tree
    /// it came from. A missing key or a non-container reads as a detached Null.
    /// </summary>
    public class json : IEnumerable
    {
        private readonly JSON m_node;

        public json()
        {
            m_node = new JSON();
        }

        /// <summary>
        /// Array and Object give an empty container, every other code gives Null.
        /// </summary>
        public json(json_t a_type)
        {
            m_node = new JSON(a_type);
        }

        public json(JSON a_node)
        {
            m_node = a_node ?? new JSON();
        }

        /// <summary>
        /// Same rules as JSON.setValue; a json argument shares its node.
        /// </summary>
        public json(object a_value)
        {
            json other = a_value as json;
            m_node = other is object ? other.m_node : new JSON(a_value);
        }

        /// <summary>
        /// Setting a key on Null turns the value into an Object.
        /// </summary>
        public json this[string a_key]
        {
            get
            {
                JSON child;
                IDictionary<string, JSON> obj = m_node.asObject();
                return new json(obj != null && obj.TryGetValue(a_key, out child) ? child : null);
            }
            set
            {
                if (m_node.getType() == json_t.Null)
                {
                    m_node.setValue(json_t.Object);
                }

                m_node.asObject()[a_key] = value is null ? new JSON() : value.m_node;
            }
        }

        public json this[int a_index]
        {
            get { return new json(m_node.asArray()[a_index]); }
        }

        public bool ContainsKey(string a_key)
        {
            IDictionary<string, JSON> obj = m_node.asObject();
            return obj != null && obj.ContainsKey(a_key);
        }

        /// <summary>
        /// Elements of an Array, keys of an Object, bytes of Binary; 0 for anything else.
        /// </summary>
        public int Count()
        {
            switch (m_node.getType())
            {
                case json_t.Array:
                    return m_node.asArray().Count;
                case json_t.Object:
                    return m_node.asObject().Count;
                case json_t.Binary:
                    return m_node.asBytes().Length;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Appends to an Array; a Null value becomes an Array first.
        /// </summary>
        public void push_back(json a_value)
        {
            if (m_node.getType() == json_t.Null)
            {
                m_node.setValue(json_t.Array);
            }

            m_node.asArray().Add(a_value is null ? new JSON() : a_value.m_node);
        }

        /// <summary>
        /// An Object pushed onto an Object is merged into it, its keys winning; anything else is
        /// appended as by push_back.
        /// </summary>
        public void push(json a_value)
        {
            if (m_node.getType() == json_t.Object && a_value is object && a_value.getType() == json_t.Object)
            {
                foreach (KeyValuePair<string, JSON> item in a_value.m_node.asObject())
                {
                    m_node.asObject()[item.Key] = item.Value;
                }

                return;
            }

            push_back(a_value);
        }

        public void push(params object[] a_values)
        {
            foreach (object item in a_values)
            {
                push(new json(item));
            }
        }

        /// <summary>
        /// Dictionary.Add: a key already present throws. A Null value becomes an Object first.
        /// </summary>
        public void Add(string a_key, json a_value)
        {
            if (m_node.getType() == json_t.Null)
            {
                m_node.setValue(json_t.Object);
            }

            m_node.asObject().Add(a_key, a_value is null ? new JSON() : a_value.m_node);
        }

        public bool Remove(string a_key)
        {
            IDictionary<string, JSON> obj = m_node.asObject();
            return obj != null && obj.Remove(a_key);
        }

        public void Remove(int a_index)
        {
            m_node.asArray().RemoveAt(a_index);
        }

        public bool TryGetValue(string a_key, out json a_value)
        {
            bool found = ContainsKey(a_key);
            a_value = found ? this[a_key] : null;
            return found;
        }

        /// <summary>
        /// True when this Array holds the string a_value.
        /// </summary>
        public bool Exists(string a_value)
        {
            IList<JSON> list = m_node.asArray();
            if (list == null)
            {
                return false;
            }

            foreach (JSON item in list)
            {
                if (item.getType() == json_t.String && item.asString() == a_value)
                {
                    return true;
                }
            }

            return false;
        }

        public string stringify(bool a_pretty)
        {
            return m_node.stringify(a_pretty);
        }

        public JSON asJSON()
        {
            return m_node;
        }

        /// <summary>
        /// The payload itself: the dictionary, list, string, bool, number or bytes; null for Null.
        /// </summary>
        public dynamic asObject()
        {
            switch (m_node.getType())
            {
                case json_t.Object:
                    return m_node.asObject();
                case json_t.Array:
                    return m_node.asArray();
                case json_t.String:
                    return m_node.asString();
                case json_t.Boolean:
                    return m_node.asBool();
                case json_t.Number:
                    return m_node.asNumber();
                case json_t.NumberFloat:
                    return m_node.asNumberFloat();
                case json_t.Binary:
                    return m_node.asBytes();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Binary is decoded as UTF-8 (JSON.parse turns arrays of small numbers into Binary); any
        /// other value gives its text as the string conversion does.
        /// </summary>
        public string ToUTF8()
        {
            return m_node.getType() == json_t.Binary ? Encoding.UTF8.GetString(m_node.asBytes()) : (string)this;
        }

        /// <summary>
        /// Binary as it is, a String as its UTF-8 bytes, null for anything else.
        /// </summary>
        public byte[] ToBytes()
        {
            switch (m_node.getType())
            {
                case json_t.Binary:
                    return m_node.asBytes();
                case json_t.String:
                    return Encoding.UTF8.GetBytes(m_node.asString());
                default:
                    return null;
            }
        }

        public static json parse(string a_jsonStr)
        {
            return new json(JSON.parse(a_jsonStr));
        }

        /// <summary>
        /// True when the text parses to an Object or an Array (Binary being an Array of bytes).
        /// </summary>
        public static bool isEnumerable(string a_text)
        {
            try
            {
                json_t type = JSON.parse(a_text).getType();
                return type == json_t.Object || type == json_t.Array || type == json_t.Binary;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An Array yields json elements, an Object jsonPair entries, anything else nothing.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (m_node.getType() == json_t.Array)
            {
                foreach (JSON item in m_node.asArray())
                {
                    yield return new json(item);
                }
            }
            else if (m_node.getType() == json_t.Object)
            {
                foreach (KeyValuePair<string, JSON> item in m_node.asObject())
                {
                    yield return new jsonPair { key = item.Key, value = new json(item.Value) };
                }
            }
        }

        public static implicit operator json(string a_value)
        {
            return new json((object)a_value);
        }

        public static implicit operator json(bool a_value)
        {
            return new json((object)a_value);
        }

        public static implicit operator json(int a_value)
        {
            return new json((object)a_value);
        }

        public static implicit operator json(long a_value)
        {
            return new json((object)a_value);
        }

        public static implicit operator json(byte[] a_value)
        {
            return new json((object)a_value);
        }

        public static implicit operator json(JSON a_value)
        {
            return new json(a_value);
        }

        /// <summary>
        /// A String as it is, "" for Null (JSON.asString), the JSON text of any other value.
        /// </summary>
        public static implicit operator string(json a_value)
        {
            return a_value is null ? null : a_value.m_node.getType() == json_t.String || a_value.m_node.getType() == json_t.Null ? a_value.m_node.asString() : a_value.m_node.stringify(false);
        }

        public static implicit operator int(json a_value)
        {
            return (int)a_value.m_node.asNumber();
        }

        public static implicit operator byte[](json a_value)
        {
            return a_value is null ? null : a_value.ToBytes();
        }

        public static explicit operator bool(json a_value)
        {
            return a_value.m_node.asBool();
        }

        public static explicit operator long(json a_value)
        {
            return a_value.m_node.asNumber();
        }

        public static explicit operator JSON(json a_value)
        {
            return a_value is null ? null : a_value.m_node;
        }
    }

    /// <summary>
    /// One entry of an Object, as foreach over a json Object yields it.
    /// </summary>
    public struct jsonPair
    {
        public string key;

        public json value;
    }
}

/// <summary>
/// In the global namespace, so that every file that writes JBusType.json finds it.
/// </summary>
public static class jsonExtensions
{
    /// <summary>
    /// An unset handle (default(json)) reads as Null, as the native value does.
    /// </summary>
    public static JBusType.json_t getType(this JBusType.json a_value)
    {
        return a_value is null ? JBusType.json_t.Null : a_value.asJSON().getType();
    }
}
