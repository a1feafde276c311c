/*
 * Serves property values by sending reads, writes, existence checks and stream opens to one
 * PropertyBagProxy, which the constructor picks and keeps. With a printer context, that proxy
 * wraps the driver's property bag. Without one, it wraps a LoadedPropertyBagProxy that a
 * FileUPBLoader feeds. Reads look a value up by the URI's last path segment, while writes and Stat
 * use the full absolute path. Every DriverPropertyBagStream that Resolve returns shares that same
 * proxy, and each stream pushes its buffer back through it on Flush.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RenneRa;
using JBusType;
using LORSAVAN;
using System.Threading.Tasks;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Bundle;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using System.Runtime.CompilerServices;

namespace MELLATEC
{
    //proxy resolver for driver and printer property bags
    public class DriverPropertyBagResolver : UrlResolverHost
    {
        // *** private properties ***
        PropertyBagProxy m_ProxyBag;
        string m_ssid = "";
        PrinterExtensionEventArgs m_printerContext;

        // *** constructor ***
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DriverPropertyBagResolver(PrinterExtensionEventArgs a_printerContext, string a_sessionId)
        {
            m_printerContext = a_printerContext;
            m_ssid = a_sessionId;

            // A null context selects the session's file-backed properties, starting from an empty
            // JSON object cache. The early return keeps the driver branch below from dereferencing
            // the null context.
            if (a_printerContext is null)
            {
                PropertyLoader loader = new FileUPBLoader(m_ssid, new JBusType.json(JBusType.json_t.Object));
                m_ProxyBag = new LoadedPropertyBagProxy(loader);
                return;
            }

            m_ProxyBag = new DriverPropertyBagProxy(a_printerContext.DriverProperties);

        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string[] Host()
        {
            return new string[] { JBusCore.UriScheme.PROPERTIES };
        }

       



        [MethodImpl(MethodImplOptions.NoInlining)]
        public async override Task<System.IO.Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            // Each call builds a new stream that loads the value when it is created. Streams share
            // only the proxy, never a buffer.
            return new DriverPropertyBagStream(a_uri, m_ProxyBag, a_opt, m_ssid);
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        public async override Task<json> ResolveGet(Uri a_uri, json a_opt)
        {
            string data = "";

            try
            {

                // Only the final path segment is the key: for a path ending in /a/b, Segments ends
                // in "b". Any failure, including a missing property, leaves data empty, so the
                // caller gets an empty string rather than an exception.
                data = m_ProxyBag.getString(a_uri.Segments.Last());
            }
            catch { }

            json resolve = data;
            return resolve;
            
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async override Task<json> ResolveSet(Uri a_uri, json a_data, json a_opt)
        {
            try
            {
                // The full absolute path is the key here, unlike in ResolveGet. A failed cast of
                // a_data to string and a failed proxy write both report FAIL instead of throwing.
                m_ProxyBag.setString(a_uri.AbsolutePath, (string)a_data);
            }
            catch 
            {
                return (json)"FAIL";
            }

            return (json)"OK";

           
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override json Stat(Uri a_uri)
        {
            // Reports existence as {"isa": true or false}. Exceptions from hasString are not
            // caught here.
            return new json(JBusType.json_t.Object)
            {
                { "isa", m_ProxyBag.hasString(a_uri.AbsolutePath) }
            };

        }

      

        /// <summary>
        /// Buffers the property value in memory. Flush writes the whole buffer back through the
        /// proxy when it was written since the last Flush.
        /// </summary>
        public class DriverPropertyBagStream : MemoryStream
        {
            /// <summary>
            /// Starts true, and the constructor's own Write sets it again. So the first Flush
            /// writes the loaded value back even if the caller changed nothing.
            /// </summary>
            private bool m_ChangesPending = true;
            private Uri m_Uri;
            private PropertyBagProxy m_ProxyBag;
            private string m_ssid;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public DriverPropertyBagStream(Uri a_uri, PropertyBagProxy a_propBag, UrlResolver.ResolveOptions a_opt, string a_sessionId)
            {
                this.m_Uri = a_uri;
                this.m_ProxyBag = a_propBag;
                this.m_ssid = a_sessionId;
                try
                {
                    // Loads the current value as UTF-8 bytes. After this Write, the stream
                    // position sits at the end of the data.
                    string data = m_ProxyBag.getString(m_Uri.Segments.Last());
                    UTF8Encoding encoding = new UTF8Encoding();
                    Byte[] byteArray = encoding.GetBytes(data);
                    this.Write(byteArray, 0, byteArray.Length);
                }
                catch
                {
                    // A failed load is rethrown unless a_opt carries the create flags tested here.
                    // In that case the stream starts empty and a later Flush creates the value.
                    if (!a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen
                        | UrlResolver.ResolveOptions.CreateIfNotExist))
                        throw;
                    // property does not exist, but argument is given to create
                }

            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
                m_ChangesPending = true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Flush()
            {
                try
                {
                    // The flag is cleared after writing, so a failed write is retried by a later
                    // Flush.
                    if (m_ChangesPending == true)
                    {
                        string strData = UrlResolver.FromStream(this);
                        // Writes to the full absolute path, while the constructor read by the last
                        // segment only.
                        m_ProxyBag.setString(m_Uri.AbsolutePath, strData);
                        this.m_ChangesPending = false;
                    }
                }
                catch
                {
                    throw;
                }
            }

        }



    }
}
