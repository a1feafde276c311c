/*
 * Holds one event subscription: a generated id, the name of the callback method to invoke, and a
 * parameter that is passed back unchanged with each notification.
 */
using System;
using RenneRa;
using JBusType;

namespace JsonRpcEvents
{
    internal class EventListener
    {
        private string m_id;
        private string m_method;
        private string m_param;
        public EventListener(string a_method, string a_param)
        {
            // Each instance gets a new GUID string, so every subscription has a distinct id that
            // can be used to remove it later.
            id = System.Guid.NewGuid().ToString();
            method = a_method;
            SetParam(a_param);
        }

        public string id
        {
            get
            {
                return this.m_id;
            }
            set
            {
                this.m_id = value;
            }
        }

        public string method
        {
            get
            {
                return this.m_method;
            }
            set
            {
                this.m_method = value;
            }
        }


        public string GetParam()
        {
            return this.m_param;
        }

        public void SetParam(string a_param)
        {
            this.m_param = a_param;
        }
    }
}
