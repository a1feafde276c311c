/*
 * Wraps a JBusBridgeCPP handle and forwards session setup, connection and named commands to it.
 * Loose arguments are converted into a list of JSON values before the call.
 */
using System.Collections.Generic;
using JBusType;

namespace JBusCore
{
    public class JBusBridge
    {
        private JBusBridgeCPP m_native;

        public JBusBridge(string a_session)
        {
            m_native = new JBusBridgeCPP(a_session);
        }

        /// <summary>
        /// A bridge to the native module a_target for the session.
        /// </summary>
        public JBusBridge(string a_target, string a_session)
        {
            m_native = new JBusBridgeCPP(a_target, a_session);
        }

        public bool initProxies(string a_nativeSession, string a_managedSession)
        {
            // The managed session's handler gets its own bridge bound to the native session as its
            // Engine. This happens before the native initProxies call, and it stays in place even
            // if that call returns false.
            RenneRa.Handler.GetSessionHandler(a_managedSession).Engine = new JBusBridge(a_nativeSession);
            return m_native.initProxies(a_nativeSession, a_managedSession);
        }

        public bool connect(string a_session)
        {
            return m_native.connect(a_session);
        }

        public JSON JCall(string a_command, List<JSON> a_params)
        {
            return m_native.JCall(a_command, a_params);
        }

        /// <summary>
        /// Each argument is wrapped as new JSON(item) in order, so JCall("X", 1, "a") sends a
        /// two-element list. With no arguments, an empty list is sent.
        /// </summary>
        public JSON JCall(string a_command, params object[] a_params)
        {
            List<JSON> param = new List<JSON>();
            foreach (var item in a_params)
            {
                param.Add(new JSON(item));
            }
            return JCall(a_command, param);

        }

    }
}
