/// version   10.20.1229.36
using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Messaging
{
    /// <summary>
    /// Holds one outgoing call: a method name, a body string and a MessageId.
    /// </summary>
    class RequestMessage
    {
        string body;

        public string MessageId { get; set; }
        public string method { get; set; }

        public RequestMessage(string method, string _params)
        {
            // Every instance gets a new random GUID, so two messages with the same method and body
            // still carry distinct ids.
            MessageId = Guid.NewGuid().ToString();
            this.method = method;
            SetBody(_params);
        }

        public string GetBody()
        {
            return body;
        }

        public void SetBody(string value)
        {
            body = value;
        }
    }
}
