using JBusType;

namespace LORSAVANLogger
{
    /// <summary>
    /// A log entry's message: a text, or an object of key and value pairs.
    /// </summary>
    public class LogMessage
    {
        private readonly json m_message;

        private LogMessage(json a_message)
        {
            m_message = a_message;
        }

        /// <summary>
        /// a_pairs alternates keys and values.
        /// </summary>
        public LogMessage(params string[] a_pairs)
        {
            m_message = new json(json_t.Object);
            for (int i = 0; i + 1 < a_pairs.Length; i += 2)
            {
                m_message[a_pairs[i]] = a_pairs[i + 1];
            }
        }

        public static explicit operator LogMessage(string a_text)
        {
            return new LogMessage(new json((object)a_text));
        }

        public static implicit operator json(LogMessage a_message)
        {
            return a_message.m_message;
        }
    }
}
