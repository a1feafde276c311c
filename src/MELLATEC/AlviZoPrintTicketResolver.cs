/*
 * Resolves alvizo URLs against a print ticket's extra settings, using the text after the scheme
 * prefix as the setting key. Resolve returns a memory stream preloaded with the setting's UTF-8
 * bytes. The first Flush of that stream writes its whole content back as the new value. ResolveGet
 * and ResolveSet read and write the setting directly.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LORSAVAN;
using JBusType;
using JsonValue = JBusType.json;

namespace MELLATEC
{
	/// <summary>
	/// プリントチケットの拡張設定の解決器
	/// </summary>
	public class AlviZoPrintTicketResolver : UrlResolverScheme
	{
		private PrintTicketHelper.PrintTicket mPrintTicket;

		public override string[] Scheme()
		{
			return new string[] { "alvizo" };
		}

		public AlviZoPrintTicketResolver(PrintTicketHelper.PrintTicket a_printTicket)
		{
            mPrintTicket = a_printTicket;
		}

		public override async Task<Stream> Resolve(Uri a_uri, LORSAVAN.UrlResolver.ResolveOptions a_opt)
		{
            var key = a_uri.OriginalString.Replace("alvizo://", "");
            // Nothing is stored yet; the value is written back only when the caller flushes the
            // stream.
            Stream fs = new PrintTicketStream(mPrintTicket, key, a_opt);
            return fs;
		}

		public override async Task<JsonValue> ResolveGet(Uri a_uri, JsonValue a_opt)
		{
            var key = a_uri.OriginalString.Replace("alvizo://", "");
            return (JsonValue)mPrintTicket.GetExtraSetting(key);
		}

		public override async Task<JsonValue> ResolveSet(Uri a_uri, JsonValue a_data, JsonValue a_opt)
		{
            var key = a_uri.OriginalString.Replace("alvizo://", "");
            // The data is cast to string before it is stored, and the result is the string "{}"
            // cast to a JSON value.
            mPrintTicket.SetExtraSetting(key, (string)a_data);
			return (JsonValue)"{}";
		}

        private class PrintTicketStream : System.IO.MemoryStream
        {
            private PrintTicketHelper.PrintTicket mPrintTicket;
            private string mKey;
            /// <summary>
            /// The constructor sets this and the first Flush clears it, so write-back happens at
            /// most once per stream.
            /// </summary>
            private bool mNeedFlush = false;

            public PrintTicketStream(PrintTicketHelper.PrintTicket printTicket, string key, LORSAVAN.UrlResolver.ResolveOptions opt)
            {
                mPrintTicket = printTicket;
                mKey = key;
                mNeedFlush = true;

                // If reading or encoding the current value throws, the stream starts empty, and a
                // later Flush stores an empty string.
                try
                {
                    var value = mPrintTicket.GetExtraSetting(mKey);
                    // With no byte-order mark, the bytes match what Flush decodes.
                    var utf8 = new System.Text.UTF8Encoding(false);
                    var b = utf8.GetBytes(value);
                    this.Write(b, 0, b.Length);
                    // Rewinding lets readers start at the first byte without clearing the buffer.
                    this.Position = 0;
                }
                catch (Exception) { }
            }

            public override void Flush()
            {
                if (mNeedFlush)
                {
                    mNeedFlush = false;
                    // ToArray copies the whole buffer regardless of Position. A preloaded "ABCD"
                    // overwritten from position 0 with "XY" is stored as "XYCD" unless the length
                    // is changed first.
                    var a = ToArray();

                    var utf8 = new System.Text.UTF8Encoding(false);
                    var s = utf8.GetString(a, 0, a.Length);

                    mPrintTicket.SetExtraSetting(mKey, s);
                }
            }
        }
	}
}
