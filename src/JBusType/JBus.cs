/*
 * Holds one JSON value as a json_t tag plus a boxed .NET payload, converts .NET values into that
 * form, writes it back as compact or indented JSON text, and reads JSON text into it with a
 * recursive-descent parser. setValue picks the tag from the argument's runtime type, and the
 * accessors unbox the payload according to that tag. stringify walks the tree recursively and
 * appends to the root instance's StringBuilder. Parser keeps a cursor in m_current and m_pos that
 * each of its helpers advances before returning. Integer arrays whose elements fit in a byte are
 * parsed into Binary values, which stringify writes back as plain number arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JBusType
{
    /// <summary>
    /// Tag kept with each value. Number covers boxed int, uint, long, ulong and byte, NumberFloat
    /// holds a double, and Binary holds a byte[] that is written out as an array of numbers.
    /// </summary>
    public enum json_t {
        Array,
        Object,
        Null,
        String,
        Boolean,
        Number,
        NumberFloat,
        Binary
    }

    public sealed class JSON
    {
        /// <summary>
        /// Payload whose runtime type follows m_type: IList&lt;JSON&gt; for Array,
        /// IDictionary&lt;string, JSON&gt; for Object, null for Null and byte[] for Binary.
        /// Containers are held by reference, so values built from the same list or dictionary share
        /// it.
        /// </summary>
        private object m_value;

        private json_t m_type;

        /// <summary>
        /// Output buffer for the stringify overloads. The one-argument overload replaces it on each
        /// call and the recursive overload appends to it, so only the root's buffer is filled.
        /// </summary>
        private StringBuilder m_sb;

        /// <summary>
        /// Looked up by the exact runtime type of a value. Types not listed here go through the
        /// interface and Array checks in setValue, and types such as float or short end in its
        /// exception.
        /// </summary>
        private static readonly Dictionary<Type, json_t> m_jsonTypes = new Dictionary<Type, json_t>
        {
            {
                typeof(List<JSON>),
                json_t.Array
            },
            {
                typeof(IList<JSON>),
                json_t.Array
            },
            {
                typeof(Dictionary<string, JSON>),
                json_t.Object
            },
            {
                typeof(IDictionary<string, JSON>),
                json_t.Object
            },
            {
                typeof(JSON),
                json_t.Object
            },
            {
                typeof(string),
                json_t.String
            },
            {
                typeof(bool),
                json_t.Boolean
            },
            {
                typeof(long),
                json_t.Number
            },
            {
                typeof(ulong),
                json_t.Number
            },
            {
                typeof(int),
                json_t.Number
            },
            {
                typeof(uint),
                json_t.Number
            },
            {
                typeof(double),
                json_t.NumberFloat
            },
            {
                typeof(byte[]),
                json_t.Binary
            },
            {
                typeof(byte),
                json_t.Number
            }
        };

        public JSON()
        {
            m_type = json_t.Null;
            m_value = null;
        }

        public JSON(object a_val)
        {
            setValue(a_val);
        }

        /// <summary>
        /// Sets tag and payload, checking in a fixed order: null, a json_t tag, another JSON, the
        /// exact-type table, and then the interface and Array fallbacks.
        /// </summary>
        public void setValue(object a_val)
        {
            if (a_val == null)
            {
                m_value = null;
                m_type = json_t.Null;
                return;
            }

            // A json_t argument asks for an empty container, not a value. Array and Object get new
            // empty collections and any other tag gives Null, so new JSON(json_t.String) is Null.
            if (a_val is json_t)
            {
                switch ((json_t)a_val)
                {
                    case json_t.Array:
                        m_type = json_t.Array;
                        m_value = new List<JSON>();
                        break;
                    case json_t.Object:
                        m_type = json_t.Object;
                        m_value = new Dictionary<string, JSON>();
                        break;
                    default:
                        m_type = json_t.Null;
                        m_value = null;
                        break;
                }

                return;
            }

            // This check must run before the table lookup, whose JSON entry would otherwise store
            // this wrapper itself as an Object payload. The other value's payload is shared, not
            // copied, so a change to its list or dictionary shows through both.
            JSON other = a_val as JSON;
            if (other != null)
            {
                m_value = other.m_value;
                m_type = other.m_type;
                return;
            }

            json_t type;
            if (m_jsonTypes.TryGetValue(a_val.GetType(), out type))
            {
                m_value = a_val;
                m_type = type;
                return;
            }

            // Catches IDictionary<string, JSON> implementations other than Dictionary, which the
            // exact-type table misses. They are stored by reference.
            if (a_val is IDictionary<string, JSON>)
            {
                m_value = a_val;
                m_type = json_t.Object;
                return;
            }

            // String and bool dictionaries are copied into a new Dictionary<string, JSON> with
            // each value wrapped, so later changes to the source do not show here.
            if (a_val is IDictionary<string, string>)
            {
                Dictionary<string, JSON> dictionary = new Dictionary<string, JSON>();
                foreach (KeyValuePair<string, string> item in (IDictionary<string, string>)a_val)
                {
                    dictionary[item.Key] = new JSON(item.Value);
                }

                m_value = dictionary;
                m_type = json_t.Object;
                return;
            }

            if (a_val is IDictionary<string, bool>)
            {
                Dictionary<string, JSON> dictionary = new Dictionary<string, JSON>();
                foreach (KeyValuePair<string, bool> item in (IDictionary<string, bool>)a_val)
                {
                    dictionary[item.Key] = new JSON(item.Value);
                }

                m_value = dictionary;
                m_type = json_t.Object;
                return;
            }

            // A JSON[] also implements IList<JSON>, so it is stored as is here rather than copied
            // by the Array branch.
            if (a_val is IList<JSON>)
            {
                m_value = a_val;
                m_type = json_t.Array;
                return;
            }

            // Any other array is copied element by element, and each element goes through the
            // constructor. A null element becomes Null and an unsupported element type throws. A
            // byte[] never gets here, because the table makes it Binary.
            if (a_val is Array)
            {
                IList<JSON> list = new List<JSON>();
                for (int i = 0; i < ((Array)a_val).Length; i++)
                {
                    list.Add(new JSON(((Array)a_val).GetValue(i)));
                }

                m_value = list;
                m_type = json_t.Array;
                return;
            }
            throw new Exception("Invalid JSON Type");
        }

        public json_t getType()
        {
            return m_type;
        }

        /// <summary>
        /// Returns "" for Null. For a payload that is not a string, the as cast yields null.
        /// </summary>
        public string asString()
        {
            if (m_value != null)
            {
                return m_value as string;
            }

            return "";
        }

        /// <summary>
        /// The unboxing accessors need the stored type to match exactly. The parser stores whole
        /// numbers as boxed int, so asInt32 reads them while asInt64 throws InvalidCastException.
        /// </summary>
        public bool asBool()
        {
            return (bool)m_value;
        }

        public ulong asUInt64()
        {
            return (ulong)m_value;
        }

        public uint asUInt32()
        {
            return (uint)m_value;
        }

        public long asInt64()
        {
            return (long)m_value;
        }

        public int asInt32()
        {
            return (int)m_value;
        }

        public IDictionary<string, JSON> asObject()
        {
            return m_value as IDictionary<string, JSON>;
        }

        public IList<JSON> asArray()
        {
            return m_value as IList<JSON>;
        }

        public double asDouble()
        {
            return (double)m_value;
        }

        /// <summary>
        /// Convert.ToInt64 accepts any stored integer type, unlike the unboxing accessors, which is
        /// why stringify and the parser's byte check use it. A ulong above long.MaxValue makes it
        /// throw OverflowException.
        /// </summary>
        public long asNumber()
        {
            return Convert.ToInt64(m_value);
        }

        public double asNumberFloat()
        {
            return (double)m_value;
        }

        public byte[] asBytes()
        {
            return (byte[])m_value;
        }

        public byte asByte()
        {
            return (byte)m_value;
        }

        public static explicit operator bool(JSON a_json)
        {
            return a_json.asBool();
        }

        public static explicit operator string(JSON a_json)
        {
            return a_json.asString();
        }

        public static implicit operator JSON(string a_val)
        {
            return new JSON(a_val);
        }

        /// <summary>
        /// Produces the body of a JSON string literal without the surrounding quotes. Null and
        /// empty input both give "".
        /// </summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            char c = '\0';
            int i;
            int count = s.Length;
            StringBuilder stringBuilder = new StringBuilder(count + 4);
            for (i = 0; i < count; ++i)
            {
                c = s[i];
                switch (c)
                {
                    case '"':
                    case '\\':
                        stringBuilder.Append("\\");
                        stringBuilder.Append(c);
                        break;
                    // The parser's '/' escape case turns the escaped slash back into '/'.
                    case '/':
                        stringBuilder.Append("\\");
                        stringBuilder.Append(c);
                        break;
                    case '\b':
                        stringBuilder.Append("\\b");
                        break;
                    case '\t':
                        stringBuilder.Append("\\t");
                        break;
                    case '\n':
                        stringBuilder.Append("\\n");
                        break;
                    case '\f':
                        stringBuilder.Append("\\f");
                        break;
                    case '\r':
                        stringBuilder.Append("\\r");
                        break;
                    default:
                        if (c < ' ')
                        {
                            string hex = "000" + ((int)c).ToString("X");
                            stringBuilder.Append("\\u" + hex.Substring(hex.Length - 4));
                        }
                        else
                        {
                            stringBuilder.Append(c);
                        }

                        break;
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends the text of a_JSON to this instance's m_sb at depth a_curIndent and returns
        /// true. m_sb must already be set, which stringify(bool) does. Recursive calls run on the
        /// same instance, so children write into the root's buffer.
        /// </summary>
        public bool stringify(JSON a_JSON, bool a_pretty, int a_curIndent)
        {
            // Pretty mode indents by four spaces per level. Compact mode writes no indentation or
            // newlines.
            Action<int> indent = delegate(int curIndent)
            {
                if (a_pretty)
                {
                    m_sb.Append(new string(' ', curIndent * 4));
                }
            };
            // A null reference is written the same way as a Null value.
            if (a_JSON == null)
            {
                m_sb.Append("null");
                return true;
            }

            switch (a_JSON.getType())
            {
                case json_t.Null:
                    m_sb.Append("null");
                    break;
                case json_t.String:
                    m_sb.Append("\"" + JSON.Escape(a_JSON.asString()) + "\"");
                    break;
                case json_t.Number:
                    m_sb.Append(a_JSON.asNumber());
                    break;
                case json_t.NumberFloat:
                    // The invariant culture keeps the decimal separator a '.' whatever the
                    // machine's locale.
                    m_sb.Append(a_JSON.asNumberFloat().ToString(CultureInfo.InvariantCulture));
                    break;
                case json_t.Boolean:
                    m_sb.Append(a_JSON.asBool() ? "true" : "false");
                    break;
                case json_t.Object:
                    {
                        // Pretty example: {"a":1} at depth 0 gives '{', a newline, four spaces,
                        // "a": 1, a newline and '}'. The closing brace is indented to the parent's
                        // depth.
                        IDictionary<string, JSON> dictionary = a_JSON.asObject();
                        if (dictionary.Count == 0)
                        {
                            m_sb.Append("{}");
                        }
                        else
                        {
                            m_sb.Append("{");
                            if (a_pretty)
                            {
                                m_sb.Append("\n");
                            }

                            bool first = true;
                            foreach (KeyValuePair<string, JSON> item in dictionary)
                            {
                                // A comma goes before every entry but the first.
                                if (!first)
                                {
                                    m_sb.Append(a_pretty ? ",\n" : ",");
                                }

                                first = false;
                                indent(a_curIndent + 1);
                                string text = item.Key;
                                // Keys get only backslashes and quotes escaped, not the full
                                // Escape treatment. An empty key is written as "".
                                if (!string.IsNullOrEmpty(text))
                                {
                                    text = text.Replace("\\", "\\\\");
                                    text = text.Replace("\"", "\\\"");
                                }

                                m_sb.Append("\"" + text + "\":" + (a_pretty ? " " : ""));
                                stringify(item.Value, a_pretty, a_curIndent + 1);
                            }

                            if (a_pretty)
                            {
                                m_sb.Append("\n");
                            }

                            indent(a_curIndent);
                            m_sb.Append("}");
                        }

                        break;
                    }
                case json_t.Array:
                    {
                        IList<JSON> list = a_JSON.asArray();
                        if (list.Count == 0)
                        {
                            m_sb.Append("[]");
                        }
                        else
                        {
                            m_sb.Append("[");
                            if (a_pretty)
                            {
                                m_sb.Append("\n");
                            }

                            for (int i = 0; i < list.Count; i++)
                            {
                                if (i > 0)
                                {
                                    m_sb.Append(a_pretty ? ",\n" : ",");
                                }

                                indent(a_curIndent + 1);
                                stringify(list[i], a_pretty, a_curIndent + 1);
                            }

                            if (a_pretty)
                            {
                                m_sb.Append("\n");
                            }

                            indent(a_curIndent);
                            m_sb.Append("]");
                        }

                        break;
                    }
                case json_t.Binary:
                    {
                        // Binary uses the same layout as an Array of numbers, so the text does not
                        // mark it as binary. Parsing [7,8] back gives Binary again.
                        byte[] array = a_JSON.asBytes();
                        if (array.Length == 0)
                        {
                            m_sb.Append("[]");
                        }
                        else
                        {
                            m_sb.Append("[");
                            if (a_pretty)
                            {
                                m_sb.Append("\n");
                            }

                            bool first = true;
                            foreach (byte value in array)
                            {
                                if (!first)
                                {
                                    m_sb.Append(a_pretty ? ",\n" : ",");
                                }

                                first = false;
                                indent(a_curIndent + 1);
                                m_sb.Append(value);
                            }

                            if (a_pretty)
                            {
                                m_sb.Append("\n");
                            }

                            indent(a_curIndent);
                            m_sb.Append("]");
                        }

                        break;
                    }
                default:
                    // All eight defined tags are handled above, so only a value outside json_t
                    // reaches this.
                    throw new InvalidCastException();
            }

            return true;
        }

        public string stringify(bool a_pretty)
        {
            // The lock keeps a concurrent call on the same instance from replacing m_sb while this
            // call is still writing to it.
            lock (this)
            {
                m_sb = new StringBuilder(1024);
                if (!stringify(this, a_pretty, 0))
                {
                    return "fail";
                }

                return m_sb.ToString();
            }
        }

        /// <summary>
        /// Reads one value from the start of the text. Any text after that value is left unread.
        /// </summary>
        public static JSON parse(string a_jsonStr)
        {
            return new Parser(a_jsonStr).parse();
        }

        /// <summary>
        /// Searches depth first and returns true at the first Binary found at any depth. Empty
        /// containers and other scalar values give false.
        /// </summary>
        public bool hasBinary()
        {
            switch (getType())
            {
                case json_t.Object:
                    {
                        IDictionary<string, JSON> dictionary = asObject();
                        if (dictionary.Count == 0)
                        {
                            return false;
                        }

                        foreach (KeyValuePair<string, JSON> item in dictionary)
                        {
                            if (item.Value.hasBinary())
                            {
                                return true;
                            }
                        }

                        return false;
                    }
                case json_t.Array:
                    {
                        IList<JSON> list = asArray();
                        if (list.Count == 0)
                        {
                            return false;
                        }

                        foreach (JSON item in list)
                        {
                            if (item.hasBinary())
                            {
                                return true;
                            }
                        }

                        return false;
                    }
                default:
                    return getType() == json_t.Binary;
            }
        }
    }

    /// <summary>
    /// Reads one string by recursive descent. m_current holds the current non-whitespace character
    /// and m_pos the index just after it, and each parse step leaves them on the first character
    /// after what it consumed.
    /// </summary>
    public sealed class Parser
    {
        private readonly string m_buffer;

        private char m_current;

        private int m_pos;

        public Parser(string a_jsonStr)
        {
            m_buffer = a_jsonStr;
            m_pos = 0;
            // Loads the first non-whitespace character so that parse can switch on it at once.
            next();
        }

        /// <summary>
        /// Moves to the next non-whitespace character. At the end of the text it returns false and
        /// leaves m_current as it was, so after the last token m_current still holds that token's
        /// last character, and empty text leaves it at '\0', which parse rejects.
        /// </summary>
        private bool next()
        {
            if (m_pos == m_buffer.Length)
            {
                return false;
            }

            m_current = m_buffer[m_pos++];
            while (char.IsWhiteSpace(m_current))
            {
                if (m_pos == m_buffer.Length)
                {
                    return false;
                }

                m_current = m_buffer[m_pos++];
            }

            return true;
        }

        /// <summary>
        /// Parses one value starting at m_current. Containers come back through this method for
        /// each element.
        /// </summary>
        public JSON parse()
        {
            switch (m_current)
            {
                case '{':
                    {
                        // A repeated key overwrites the earlier value through the indexer. The
                        // do-while stops when the character after a value is not a comma, and
                        // expect then requires '}'.
                        JSON obj = new JSON(json_t.Object);
                        next();
                        if (m_current != '}')
                        {
                            do
                            {
                                string key = parseString();
                                expect(':');
                                obj.asObject()[key] = parse();
                            } while (m_current == ',' && next());
                        }

                        expect('}');
                        return obj;
                    }
                // An array whose elements are all integers from 0 to 255, or null (stored as 0), is
                // collected into a MemoryStream and returned as Binary. Example: [1,2,300] gives 1
                // and 2 as Number elements, then 300.
                case '[':
                    {
                        JSON array = new JSON(json_t.Array);
                        bool bytesOnly = true;
                        // Gathers bytes for as long as every element so far qualifies.
                        MemoryStream memoryStream = new MemoryStream();
                        next();
                        if (m_current != ']')
                        {
                            do
                            {
                                JSON element = parse();
                                // The first element that is not a Number, or is outside 0 to
                                // 255, ends byte mode. Bytes collected so far are replayed as Number values
                                // so the element order is kept.
                                if (bytesOnly && (element.getType() != json_t.Number || element.asNumber() > 255 || element.asNumber() < 0))
                                {
                                    bytesOnly = false;
                                    if (memoryStream.Length > 0L)
                                    {
                                        // GetBuffer returns the stream's backing array, which can
                                        // be longer than what was written, so the loop is bounded
                                        // by Length.
                                        byte[] buffer = memoryStream.GetBuffer();
                                        for (int i = 0; i < memoryStream.Length; ++i)
                                        {
                                            array.asArray().Add(new JSON(buffer[i]));
                                        }
                                    }

                                    memoryStream.Dispose();
                                    array.asArray().Add(element);
                                    // In a do-while, continue jumps to the loop condition, so the
                                    // comma check still runs for this element.
                                    continue;
                                }

                                if (bytesOnly)
                                {
                                    byte b = 0;
                                    // Null can never reach here, because the check above already
                                    // left byte mode for any type other than Number.
                                    if (element.getType() == json_t.Null)
                                    {
                                        b = 0;
                                    }
                                    else
                                    {
                                        if (element.getType() != json_t.Number)
                                        {
                                            throw new InvalidCastException();
                                        }

                                        // This value has already been checked to lie between 0 and
                                        // 255, so the cast loses nothing.
                                        b = (byte)element.asNumber();
                                    }

                                    memoryStream.WriteByte(b);
                                }
                                else
                                {
                                    array.asArray().Add(element);
                                }
                            } while (m_current == ',' && next());
                        }

                        if (bytesOnly)
                        {
                            // Example: [7,8] ends here with two bytes and becomes Binary through
                            // ToArray, which copies only the written bytes. [] never enters the
                            // loop and stays an empty Array.
                            array = ((memoryStream.Length <= 0) ? new JSON(json_t.Array) : new JSON(memoryStream.ToArray()));
                        }

                        expect(']');
                        return array;
                    }
                case '"':
                    return new JSON(parseString());
                case 't':
                    parseTrue();
                    return new JSON(true);
                case 'f':
                    parseFalse();
                    return new JSON(false);
                case 'n':
                    parseNull();
                    return new JSON();
                case '-':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    {
                        // m_pos is one past m_current, so start indexes the first character of the
                        // number.
                        int start = m_pos - 1;
                        bool more;
                        while (true)
                        {
                            // Digits and the characters . e E + - keep the scan going. Any other
                            // character, or the end of the text, stops it.
                            more = next();
                            if (!more || !char.IsDigit(m_current))
                            {
                                if (more && (m_current == '.' || m_current == 'e' || m_current == 'E' || m_current == '+' || m_current == '-'))
                                {
                                    continue;
                                }

                                break;
                            }
                        }

                        try
                        {
                            // The length leaves out the character that ended the scan, unless
                            // the number ends the text. A whole value that fits in int is stored
                            // as int, so 3.0 becomes Number 3 and 2.5 stays NumberFloat.
                            double number = double.Parse(m_buffer.Substring(start, m_pos - start - (more ? 1 : 0)), NumberFormatInfo.InvariantInfo);
                            // Example: 1e2 parses to 100.0, equals (int)100 and is stored as
                            // Number 100. -0.5 gives whole 0 and stays NumberFloat.
                            int whole = (int)number;
                            if (number == whole)
                            {
                                return new JSON(whole);
                            }

                            return new JSON(number);
                        }
                        catch (Exception)
                        {
                            // Any failure inside the try, including a format error from
                            // double.Parse, is rethrown with the scanned text. Here that text also
                            // includes the character that ended the scan.
                            throw new Exception("error translating " + m_buffer.Substring(start, m_pos - start) + " to number");
                        }
                    }
                default:
                    throw new Exception("unexpected character");
            }
        }

        /// <summary>
        /// Entered with m_current on 't' and m_pos on the next character. It checks the remaining
        /// three letters, steps past them and loads the next token. With fewer than three
        /// characters left, Substring throws ArgumentOutOfRangeException instead.
        /// </summary>
        private void parseTrue()
        {
            if (m_buffer.Substring(m_pos, 3) != "rue")
            {
                throw new Exception("expected true");
            }

            m_pos += 3;
            next();
        }

        /// <summary>
        /// Follows the same steps as parseTrue, checking the four letters after 'f'.
        /// </summary>
        private void parseFalse()
        {
            if (m_buffer.Substring(m_pos, 4) != "alse")
            {
                throw new Exception("expected false");
            }

            m_pos += 4;
            next();
        }

        /// <summary>
        /// Follows the same steps as parseTrue, checking the three letters after 'n'.
        /// </summary>
        private void parseNull()
        {
            if (m_buffer.Substring(m_pos, 3) != "ull")
            {
                throw new Exception("expected null");
            }

            m_pos += 3;
            next();
        }

        /// <summary>
        /// Entered with m_current on the opening quote and m_pos just past it. unescaped is false only
        /// for the character right after a backslash.
        /// </summary>
        private string parseString()
        {
            bool unescaped = true;
            StringBuilder stringBuilder = new StringBuilder();
            // Reads raw characters by index rather than through next, so whitespace inside the
            // string is kept.
            while (m_pos < m_buffer.Length)
            {
                char c = m_buffer[m_pos];
                if (!unescaped)
                {
                    switch (c)
                    {
                        case '/':
                        case '\\':
                        case '"':
                            stringBuilder.Append(c);
                            break;
                        case 't':
                            stringBuilder.Append('\t');
                            break;
                        case 'b':
                            stringBuilder.Append('\b');
                            break;
                        case 'f':
                            stringBuilder.Append('\f');
                            break;
                        case 'n':
                            stringBuilder.Append('\n');
                            break;
                        case 'r':
                            stringBuilder.Append('\r');
                            break;
                        case 'u':
                            stringBuilder.Append(parseUnicodeEscape());
                            // parseUnicodeEscape leaves m_pos past the hex digits, and this
                            // decrement offsets the increment at the end of the loop.
                            m_pos--;
                            break;
                        default:
                            throw new Exception("expected one of \\, /, b, f, n, r, t, u behind backslash.");
                    }
                }
                else if (c == '"')
                {
                    // Steps past the closing quote, then next loads the token after the string.
                    m_pos++;
                    next();
                    return stringBuilder.ToString();
                }
                else if (c != '\\')
                {
                    stringBuilder.Append(c);
                }

                // A backslash flips the state, so in a\\b the first backslash sets escape mode and
                // the second is appended and clears it. Any other character returns to unescaped.
                unescaped = (c == '\\') ? !unescaped : true;
                m_pos++;
            }

            // Reached when the text ends without a closing quote.
            throw new Exception("expected '\"'");
        }

        private string parseUnicodeEscape()
        {
            m_pos++;
            char c = parse4HexCodePoint();
            if (c >= '\ud800' && c <= '\udbff')
            {
                m_pos += 2;
                char c2 = parse4HexCodePoint();
                if (c2 >= '\udc00' && c2 <= '\udfff')
                {
                    return new string(new[] { c, c2 });
                }

                throw new Exception("missing low surrogate");
            }

            return c.ToString();
        }

        /// <summary>
        /// Reads exactly four hex digits from m_pos and leaves m_pos after them. The guard needs
        /// m_pos + 3 to be a valid index, which means four characters remain.
        /// </summary>
        private char parse4HexCodePoint()
        {
            if (m_pos + 3 >= m_buffer.Length)
            {
                throw new Exception("Got end of input while parsing unicode escape sequence \\uXXXX");
            }

            StringBuilder stringBuilder = new StringBuilder(4);
            int end = m_pos + 4;
            while (m_pos < end)
            {
                char c = m_buffer[m_pos];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                {
                    stringBuilder.Append(c);
                }
                else
                {
                    throw new Exception("Found non-hexadecimal character in unicode escape sequence!");
                }

                m_pos++;
            }

            // Parsing as short with AllowHexSpecifier reads the digits as a 16-bit pattern, so
            // 8000 to FFFF come back negative and the char cast restores them. D83D gives the char
            // U+D83D.
            return (char)short.Parse(stringBuilder.ToString(), NumberStyles.AllowHexSpecifier);
        }

        /// <summary>
        /// Requires the current token to be c and then moves past it. The error names the expected
        /// character.
        /// </summary>
        private void expect(char c)
        {
            if (m_current != c)
            {
                throw new Exception("expected '" + c + "'");
            }

            next();
        }
    }
}
