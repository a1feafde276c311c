/*
 * Keeps per-session event subscriptions and relays emitted events to remote callbacks, and lets a
 * client object subscribe local delegates through that relay. The manager maps event names to
 * listeners, each holding a callback method name and a parameter that is echoed back on every
 * notification. Emit invokes each listener's callback asynchronously through the session handler.
 * An emit may carry a timeout option; its data is then retained, so a later Listen inside that
 * window has it replayed at once. The client registers one remote listener per event that points
 * back at its own Dispatch method, then fans each dispatched event out to its local delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneRa;
using JBusType;

namespace JsonRpcEvents
{
    // Session별로 있으며 EventClient과 통신하여 메시지전달을 수행
    public class JsonRpcEventManager : JsonRpcService
    {
        /// <summary>
        /// Maps an event name to its listeners. The "*" key is a wildcard that Emit uses only for
        /// events with no listeners of their own. Guarded by m_tLock2.
        /// </summary>
        private Dictionary<string, List<EventListener>> m_eventour;
        private string m_JsonRpcSessionId;
        private Handler m_JsonRpcHandler;
        /// <summary>
        /// JSON object keyed by event name. Each value holds "param" (the last retained emit data)
        /// and "endTime" in milliseconds. Writers guard it with m_tLock1.
        /// </summary>
        private json m_timeoutEventData;
        private object m_tLock1;
        private object m_tLock2;

        public JsonRpcEventManager(string a_jsonrpcSessionId="", string a_ns="EVENT")
            : base(a_jsonrpcSessionId, a_ns)
        {
            m_timeoutEventData = new json(json_t.Object);
            m_tLock1 = new object();
            m_tLock2 = new object();
            m_eventour = new Dictionary<string, List<EventListener>>();
            m_JsonRpcSessionId = a_jsonrpcSessionId;
            // Handler for the same session, used to make every outbound callback.
            m_JsonRpcHandler = Handler.GetSessionHandler(m_JsonRpcSessionId);
        }

        [JsonRpcMethod("")]
        public string Listen(string a_event, string a_callback, string a_param)
        {
            // The listener's fresh GUID is returned to the caller as the handle for StopListen.
            EventListener tmpour = new EventListener(a_callback, a_param);
            lock(m_tLock2)
            {
                if (!m_eventour.ContainsKey(a_event))
                {
                    m_eventour.Add(a_event, new List<EventListener>());
                }
                m_eventour[a_event].Add(tmpour);
            }
            // Replay check: GetEventData reports remain_time 0 only while an unexpired retained
            // emit exists. An expired entry returns a negative value and is removed, so nothing is
            // sent.
            json timeoutInfo = GetEventData(a_event); ;
            if (timeoutInfo.ContainsKey("remain_time"))
            {   // timeout이내에 한번이라도 emit했던 event에 대해 한번 체크해줌.
                int remainTime = (int)timeoutInfo["remain_time"];
                if (remainTime == 0 && timeoutInfo.ContainsKey("param"))
                {   // timeout이내라면 data 전송
                    json data = timeoutInfo["param"];
                    // One specific callback name receives three arguments, including the raw json
                    // object. Every other callback receives the parameter and the data serialized
                    // with asJSON.
                    if (a_callback == "LxobE1AXna" || a_callback == "LxobE1AXna")
                    {   // JBusType.json c++ 에서 쓰는것과 동일한 형식.(python 제외)
                        m_JsonRpcHandler.JCallAsync(a_callback, new object[] { "event", a_param, data }); 
                    }
                    else
                    {   // Emit과 같은 형식으로 보냄
                        m_JsonRpcHandler.JCallAsync(a_callback, new object[] { a_param, data.asJSON() });
                    }
                }
            }
            return tmpour.id;
        }

        [JsonRpcMethod("")]
        public bool StopListen(string a_id)
        {   // stop listen on event.
            lock (m_tLock2)
            {
                foreach (KeyValuePair<string, List<EventListener>> eitem in m_eventour)
                { // find listener
                    List<EventListener> lst = eitem.Value;
                    // Ids are per-listener GUIDs, so at most one match is expected, and the first
                    // hit returns.
                    EventListener r = lst.SingleOrDefault(c => c.id == a_id);
                    if (r != null)
                    {
                        eitem.Value.Remove(r);
                        return true;
                    }
                }
            }
            return true; //not exist, return success.
        }

        [JsonRpcMethod("")]
        public bool Emit(string a_event, json a_param)
        {   // event를 날려줌. stop되지않은 모든 Watcher에 노티를 보냄.
            json data;
            // Example: {"data": {"x":1}, "timeout": 5000} sends {"x":1} and retains it for 5000
            // ms. A plain {"x":1} with no "data" key is sent as-is with empty options, so nothing
            // is retained.
            if (a_param.getType() == json_t.Object && a_param.ContainsKey("data"))
            {   // emit option 키워드를 찾아 파라미터를 결정.
                data = new json((JSON)a_param["data"]);
            }
            else
            {
                data = a_param;
                a_param = new json(json_t.Object);
            }
            // Runs before the listener map is locked, so the retained data is stored even when no
            // listener exists yet.
            bool setTimeoutResult = setEventTimeout(a_event, data, a_param);

            lock (m_tLock2)
            {
                if (m_eventour.ContainsKey(a_event))
                {
                    foreach (EventListener oitem in m_eventour[a_event])
                    {
                        if (oitem.method == "LxobE1AXna" || oitem.method == "LxobE1AXna")
                        {   // JBusType.json c++ 에서 쓰는것과 동일한 형식.(python 제외)
                            m_JsonRpcHandler.JCallAsync(oitem.method, new object[] { "event", oitem.GetParam(), data }); 
                        }
                        else 
                        {   // python과 같은 언어의 경우 dict는 python dict json type으로 보냄
                            m_JsonRpcHandler.JCallAsync(oitem.method, new object[] { oitem.GetParam(), data.asJSON()});
                        }
                    }
                }
                else if (setTimeoutResult && m_eventour.ContainsKey("*"))
                {   //event タイム設定済み && "*" event Watcher存在
                    json emitData = new json(json_t.Object);
                    emitData["param"] = data;
                    emitData["event"] = a_event;
                    foreach (EventListener oitem in m_eventour["*"])
                    {
                        if (oitem.method == "LxobE1AXna")
                        {   // JBusType.json c++ 에서 쓰는것과 동일한 형식.(python 제외)
                            m_JsonRpcHandler.JCallAsync(oitem.method, new object[] { "event", oitem.GetParam(), emitData }); 
                        }
                        else 
                        {   // python과 같은 언어의 경우 dict는 python dict json type으로 보냄
                            m_JsonRpcHandler.JCallAsync(oitem.method, new object[] { oitem.GetParam(), emitData.asJSON()});
                        }
                    }
                }
            }
            // Returns true regardless of delivery, because JCallAsync results are not awaited.
            return true;
        }


        [JsonRpcMethod("")]
        public bool RemoveAliveEvent(json a_event)
        {   // event 유지시간 종료.
            lock (m_tLock1)
            {
                // Accepts a single event name or an array of names; other json types are ignored.
                // Removing the entry stops later Listen calls from replaying that event's data.
                if (a_event.getType() == json_t.String)
                {
                    string c_event = (string)a_event;
                    if (m_timeoutEventData.ContainsKey(c_event))
                    {
                        m_timeoutEventData.Remove(c_event);
                    }
                }
                else if (a_event.getType() == json_t.Array)
                {
                    for (int i = 0; i < a_event.Count(); i++)
                    {
                        string c_event = (string)a_event[i];
                        if (m_timeoutEventData.ContainsKey(c_event))
                        {
                            m_timeoutEventData.Remove(c_event);
                        }
                    }
                }
            }
            return true;
        }

        [JsonRpcMethod("")]
        public bool RemoveEvent(string a_event)
        {   // event를 제거함
            lock (m_tLock2)
            {
                // Drops every listener for the event at once, and returns false when the name was
                // not registered.
                if(m_eventour.ContainsKey(a_event))
                {
                    m_eventour.Remove(a_event);
                    return true;
                }
            }
            return false;
        }

        [JsonRpcMethod("")]
        public bool StopAllListeners()
        {
            // Clears all listeners and all retained emit data for this session.
            m_eventour.Clear();
            m_timeoutEventData = new json(json_t.Object);
            return true;
        }

        // 시간안에 emit했다면 timeout 이내 emit여부와, 남은시간, 파라미터를 
        public json GetEventData(string a_event)
        {
            json rtv = new json(json_t.Object);
            FWLogger.Logger.Debug("enter a_event=" + a_event, "", "GetEventData()", "JsonRpcEventManager.cs", 246);
            if (m_timeoutEventData.ContainsKey(a_event))
            {   // timeout 셋팅이 되어있는
                // Both times are TimeSpan milliseconds taken from DateTime.Now ticks, the same
                // clock that setEventTimeout uses.
                long endTime = (long)(m_timeoutEventData[a_event])["endTime"];
                long nowTime = (long)new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds;
                FWLogger.Logger.Debug("enter a_event=" + a_event + ", endTime=" + endTime, "", "GetEventData()", "JsonRpcEventManager.cs", 251);
                // "param" is read before an expired entry is removed below.
                rtv["param"] = m_timeoutEventData[a_event]["param"];
                // Example: endTime 1000 and now 1500 give remain_time -500, and the entry is
                // removed; endTime 2000 and now 1500 give 0. The returned object is empty when no
                // entry exists.
                if (endTime < nowTime)
                {   // 이미 event endtime 초과함
                    m_timeoutEventData.Remove(a_event);
                    rtv["remain_time"] = endTime - nowTime;
                }
                else
                {
                    rtv["remain_time"] = 0; 
                }
            }
            return rtv;
        }

        private bool setEventTimeout(string a_event, json a_param, json a_option)
        {
            // Returns true only when the options contain a "timeout" that is a number or a string
            // that parses as a long.
            if (a_option.ContainsKey("timeout"))
            {
                json _timeoutEventData = new json(json_t.Object);
                bool option_valid = false;
                string timeoutStr = "";
                switch(a_option["timeout"].getType())
                { // timeout이 string으로 올수도 있고 int로 올수도 있음.
                    case json_t.Number:
                    case json_t.NumberFloat:
                        // Numbers are cast to int and turned into text, so both forms go through
                        // the same TryParse.
                        timeoutStr = ((int)(a_option["timeout"])).ToString();
                        option_valid = true;
                        break;
                    case json_t.String:
                        timeoutStr = (string)(a_option["timeout"]);
                        option_valid = true;
                        break;
                }
                long timeoutValue;
                if(option_valid && long.TryParse(timeoutStr, out timeoutValue ))
                {
                    _timeoutEventData["param"] = a_param;
                    // A timeout of 0 stores long.MaxValue, so the entry never expires until it is
                    // removed.
                    if (timeoutValue == 0)
                    {   // 0sec = 무제한.
                        _timeoutEventData["endTime"] = long.MaxValue;
                    }
                    else
                    {
                        // The value is added to the millisecond clock, so it is taken as
                        // milliseconds: now 1000000 plus 5000 gives endTime 1005000. Any previous
                        // entry for the same event is replaced.
                        _timeoutEventData["endTime"] = (long)((new TimeSpan(DateTime.Now.Ticks)).TotalMilliseconds) + (long)timeoutValue;
                    }
                    lock (m_tLock1)
                    {
                        m_timeoutEventData[a_event] = _timeoutEventData;
                    }
                    return true;
                }
            }
            return false;
        }
    } // class JsonRpcEventManager


    // EventManager에서 날려주는 것을 받기 위해, EventWatcher들이 EventClient을 생성하여 event수신 Watcher을 설정함.
    public class JsonRpcEventClient : JsonRpcService
    {
        /// <summary>
        /// Maps a local event name to its delegates. m_eventIdTable holds the listener id the
        /// manager returned for each event. No locking is used here.
        /// </summary>
        private Dictionary<string, List<Func<string, json, bool>>> m_eventour;
        private Dictionary<string, string> m_eventIdTable;
        private Handler m_JsonRpcHandler;

        public JsonRpcEventClient(string a_jsonrpcSessionId, string a_ns)
            : base(a_jsonrpcSessionId, a_ns)
        {
            m_eventour = new Dictionary<string, List<Func<string, json, bool>>>();
            m_eventIdTable = new Dictionary<string, string>();
            m_JsonRpcHandler = Handler.GetSessionHandler(a_jsonrpcSessionId);
        }

        [JsonRpcMethod("")]
        public bool Dispatch(string a_event, json a_param) //tcp event
        {   // RemoteEventManager쪽일 경우 listen콜백으로 등록된 콜백호출
            // The manager passes the event name as the first argument, because Listen registers
            // the event name as the listener parameter.
            if (m_eventour.ContainsKey(a_event))
            {
                foreach (Func<string, json, bool> oitem in m_eventour[a_event])
                {
                    oitem(a_event, a_param);
                }
            }
            return true;
        }

        public bool Listen(string a_event, Func<string, json, bool> a_callback)
        // listen on event.
        {
            // Only the first local callback for an event registers with the manager; later ones
            // just join the local list. The remote callback path is this service's namespace
            // followed by JsonRpcEventClient.Dispatch.
            if (!m_eventour.ContainsKey(a_event))
            {
                m_eventour.Add(a_event, new List<Func<string, json, bool>>());
                try
                {
                    m_eventIdTable[a_event] = (string)(m_JsonRpcHandler.JCall("Listen", new object[] { a_event, localNamespace + ".JsonRpcEventClient.Dispatch", a_event }));
                }
                catch (Exception)
                {
                    // When the remote call fails, the method returns false before the callback is
                    // added.
                    return false;
                }
            }

            // A delegate that is already registered is not added a second time.
            if(!m_eventour[a_event].Contains(a_callback))
            {
                m_eventour[a_event].Add(a_callback);
            }
            return true; 
        }

        public bool StopListen(Func<string, json, bool> a_callback)
        {   // stop listen on event.
            foreach (KeyValuePair<string, List<Func<string, json, bool>>> eitem in m_eventour)
            {                 
                List<Func<string, json, bool>> lst = eitem.Value;
                // Removes the delegate from the first event whose list contains it. An emptied
                // event is dropped locally and unsubscribed remotely using the stored id,
                // returning the manager's result, or false on any exception.
                Func<string, json, bool> r = lst.SingleOrDefault(c => c == a_callback);
                if (r != null)
                {
                    eitem.Value.Remove(r);
                    if (eitem.Value.Count == 0)
                    {
                        try
                        {
                            m_eventour.Remove(eitem.Key);
                            return (bool)m_JsonRpcHandler.JCall("StopListen", new object[] { m_eventIdTable[eitem.Key] });
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return true; //not exist, return success.
        }

        public bool StopListen(string a_event)
        {
            // Drops all delegates for the event. Unlike the delegate overload, this does not catch
            // exceptions: an event missing from the id table throws KeyNotFoundException from the
            // dictionary lookup.
            m_eventour.Remove(a_event);
            return (bool)m_JsonRpcHandler.JCall("StopListen", new object[] { m_eventIdTable[a_event] });
        }
    } // class JsonRpcEventClient

}
