using System;
using System.Threading;
using System.Threading.Tasks;
using JBusType;

namespace RenneRa
{
    /// <summary>
    /// One request in text form: JsonRpc is set by the caller, Result holds the reply text once
    /// the callback runs.
    /// </summary>
    public class JsonRpcStateAsync : IAsyncResult
    {
        private readonly AsyncCallback m_callback;

        private readonly ManualResetEvent m_done = new ManualResetEvent(false);

        public JsonRpcStateAsync(AsyncCallback a_callback, object a_asyncState)
        {
            m_callback = a_callback;
            AsyncState = a_asyncState;
        }

        public string JsonRpc { get; set; }

        public string Result { get; private set; }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_done; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted { get; private set; }

        /// <summary>
        /// The callback runs before the wait handle is set, so a waiter sees the reply delivered.
        /// </summary>
        internal void SetResult(string a_result)
        {
            Result = a_result;
            IsCompleted = true;
            m_callback?.Invoke(this);
            m_done.Set();
        }
    }

    /// <summary>
    /// Answers JSON-RPC 2.0 request text on a pool thread: parse, PreProcess, call, reply.
    /// </summary>
    public static class JsonRpcProcessor
    {
        public static Task Process(string a_sessionId, JsonRpcStateAsync a_state, object a_context)
        {
            return Task.Run(() => a_state.SetResult(Process(Handler.GetSessionHandler(a_sessionId), a_state.JsonRpc, a_context)));
        }

        private static string Process(Handler a_handler, string a_request, object a_context)
        {
            JSON id = new JSON();
            try
            {
                json request;
                try
                {
                    request = json.parse(a_request);
                }
                catch (Exception)
                {
                    throw new JsonRpcException((int)error_response.PARSE, "Parse error");
                }

                if (request.ContainsKey("id"))
                {
                    id = request["id"].asJSON();
                }

                if (request.getType() != json_t.Object || request["method"].getType() != json_t.String)
                {
                    throw new JsonRpcException((int)error_response.INVALID_REQUEST, "Invalid Request");
                }

                PreProcessHandler preProcess = a_handler.PreProcess;
                JsonRpcException rejected = preProcess == null ? null : preProcess(request, a_context);
                if (rejected != null)
                {
                    throw rejected;
                }

                return Reply(id, "result", a_handler.Invoke((string)request["method"], request["params"].asJSON()));
            }
            catch (JsonRpcException e)
            {
                return Reply(id, "error", Error(e.code, e.message, e.data));
            }
            catch (Exception e)
            {
                return Reply(id, "error", Error((int)error_response.INTERNAL, e.Message, null));
            }
        }

        private static JSON Error(int a_code, string a_message, object a_data)
        {
            json error = new json(json_t.Object);
            error["code"] = a_code;
            error["message"] = a_message;
            if (a_data != null)
            {
                error["data"] = new json(Handler.ToJSON(a_data));
            }

            return error.asJSON();
        }

        private static string Reply(JSON a_id, string a_key, JSON a_value)
        {
            json reply = new json(json_t.Object);
            reply["jsonrpc"] = "2.0";
            reply[a_key] = new json(a_value);
            reply["id"] = new json(a_id);
            return reply.stringify(false);
        }
    }
}
