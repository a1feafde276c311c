/*
 * Forwards named commands to the handler bound to one session id, unpacking the JSON argument into
 * an object array and returning the handler's reply as JSON.
 */
using System.Collections.Generic;
using System.Linq;


namespace JBusProxy
{
    #region JBusBridgeProxy
    public sealed class JBusBridgeProxy
    {
        private RenneRa.Handler m_JBUS;
        private string m_sessionId = "";
        /// <summary>
        /// The session id is only stored here; no handler is fetched until JCall runs.
        /// </summary>
        public JBusBridgeProxy(string a_sessionId)
        {
            m_sessionId = a_sessionId;
        }
        public JBusType.JSON JCall(string a_command, JBusType.JSON a_param)
        {
            // The handler is looked up by session id on the first call and reused for later calls.
            if (m_JBUS == null)
            {
                lock (this)
                {
                    m_JBUS = RenneRa.Handler.GetSessionHandler(m_sessionId);
                }
            }
            List<object> l_params = new List<object>();
            // The argument must be an array (Binary when it holds only bytes); each element is
            // wrapped before forwarding.
            foreach (JBusType.JSON l_obj in a_param.getType() == JBusType.json_t.Binary ? a_param.asBytes().Select(b => new JBusType.JSON((int)b)) : a_param.asArray())
                l_params.Add(new JBusType.json(l_obj));
            return (JBusType.JSON)m_JBUS.JCall(a_command, l_params.ToArray());
        }
    }
    #endregion
}
