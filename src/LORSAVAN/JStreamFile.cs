using System;
using RenneRa;
using System.IO;
using JBusType;
using System.Threading.Tasks;
namespace LORSAVAN
{
    public class JStreamFile : JStream
    {
        /// <summary>
        /// The prototype that UrlResolver.AddJStream registers; getJStream makes the instances.
        /// </summary>
        public JStreamFile(string a_jsonrpcSessionId)
            : base(a_jsonrpcSessionId, "JStreamFile")
        {
        }

        public JStreamFile(string a_jsonrpcSessionId, string a_ns, Stream a_stream)
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            this.stream = a_stream;
            this.m_Closed = false;
        }

        /// <summary>
        /// a_params[0] must be a Stream; the new instance wraps it under the new namespace and
        /// starts open.
        /// </summary>
        public override JsonRpcService CreateInstanceOf(string a_newNS, params object[] a_params)
        {
            // The cast throws if a_params is empty or its first element is not a Stream.
            return new JStreamFile(this.sessionId, a_newNS, (Stream)a_params[0]);
        }

        public override string[] Name()
        {
            return new string[] { "file" };
        }

        [JsonRpcMethod("", "")]
        public override string Open()
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            return "Open successful.";
        }

        [JsonRpcMethod("", "")]
        public override json Read(int a_position = -1, int a_length = -1)
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            // -1 means read from the start. A position past the end is clamped to Length, so
            // position 10 on a 6-byte stream reads from 6.
            int position = (a_position != -1) ? a_position : 0;
            if (position > this.stream.Length)
            {
                position = (int)this.stream.Length;
            }
            // -1 means read to the end, for example 6 - 2 = 4 bytes from position 2. A longer
            // length is capped at what remains after the position.
            int length = (a_length != -1) ? a_length : ((int)this.stream.Length - position);
            if (length > this.stream.Length - position)
            {
                length = (int)this.stream.Length - position;
            }
            this.stream.Seek(position, SeekOrigin.Begin);
            byte[] data = new byte[length];
            this.stream.Read(data, 0, length);
            return new json(data);
        }

        [JsonRpcMethod("", "")]
        public override string Write(json a_data, int a_position = -1)
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            Stream stream = LORSAVAN.UrlResolver.FromString((string)a_data, false);
            // -1 means append; any other value is where the data goes.
            this.stream.Position = (a_position == -1) ? this.stream.Length : a_position;
            // The copy runs on the thread pool and is waited on synchronously, so the RPC call
            // returns only after the data is flushed.
            Task<string> task = Task.Run<string>(async () =>
            {
                await stream.CopyToAsync(this.stream.AsOutputStream().AsStreamForWrite());
                // Truncating at the current position drops any old bytes past the end of the
                // copied data. Without a position, the write is an append and nothing is lost;
                // with a position, the written data becomes the new end of the stream.
                this.stream.SetLength(this.stream.Position);
                this.stream.Flush();
                await this.stream.FlushAsync();
                return "Write successful. " + stream.Length + " written.";
            });
            string result;
            try
            {
                task.Wait();
                result = task.Result;
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }

        [JsonRpcMethod("", "")]
        public override string Close()
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            // The flag is set before disposing, so every later Open, Read, Write or Close reports
            // the stream as already closed instead of touching the disposed stream.
            this.m_Closed = true;
            this.stream.Dispose();
            return "Close successful.";
        }

        private Stream stream;

        private bool m_Closed;
    }
}
