// Stand-in for the Windows printer-extension host (Microsoft.Samples.Printing.PrinterExtension):
// the printer context is a queue name, each queue keeps its driver and user property bags for the
// life of the process, a print ticket is an XML document held in memory (an empty one at first),
// and requests, validation and commits complete at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace Microsoft.Samples.Printing.PrinterExtension.Types
{
    public interface IPrinterPropertyBag
    {
        string GetString(string name);

        void SetString(string name, string value);
    }

    public interface IPrinterQueue
    {
        string Name { get; }

        IPrinterPropertyBag GetProperties();
    }

    public interface IPrinterExtensionRequest
    {
        void Cancel(int hr, string logMessage);

        void Complete();
    }

    public interface IPrintSchemaCapabilities
    {
        Stream GetReadStream();
    }

    public interface IPrintSchemaAsyncOperation
    {
        event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;

        void Start();
    }

    public interface IPrintSchemaTicket
    {
        IPrintSchemaCapabilities GetCapabilities();

        Stream GetReadStream();

        Stream GetWriteStream();

        void NotifyXmlChanged();

        IPrintSchemaAsyncOperation ValidateAsync();

        IPrintSchemaAsyncOperation CommitAsync(IPrintSchemaTicket printTicketCommit);
    }
}

namespace Microsoft.Samples.Printing.PrinterExtension.Bundle
{
}

namespace Microsoft.Samples.Printing.PrinterExtension
{
    /// <summary>
    /// The window handle is always IntPtr.Zero in this stub, where the host gives the window that
    /// opened the extension.
    /// </summary>
    public class PrinterExtensionEventArgs : EventArgs
    {
        private static readonly Dictionary<string, PropertyBag> s_bags = new Dictionary<string, PropertyBag>();

        /// <summary>
        /// a_context names the printer queue (PrintExtensionContext.FromDeviceId).
        /// </summary>
        public PrinterExtensionEventArgs(object a_context)
        {
            string name = Convert.ToString(a_context);
            Queue = new PrinterQueue(name, Bag(name + "|queue"));
            DriverProperties = Bag(name + "|driver");
            UserProperties = Bag(name + "|user");
            Ticket = new PrintSchemaTicket(PrintSchemaTicket.Empty("PrintTicket"));
            Request = new PrinterExtensionRequest();
        }

        public IPrinterQueue Queue { get; private set; }

        public IPrinterPropertyBag DriverProperties { get; private set; }

        public IPrinterPropertyBag UserProperties { get; private set; }

        public IPrintSchemaTicket Ticket { get; private set; }

        public IPrinterExtensionRequest Request { get; private set; }

        public IntPtr WindowParent
        {
            get { return IntPtr.Zero; }
        }

        private static PropertyBag Bag(string a_key)
        {
            lock (s_bags)
            {
                PropertyBag bag;
                if (!s_bags.TryGetValue(a_key, out bag))
                {
                    bag = new PropertyBag();
                    s_bags.Add(a_key, bag);
                }

                return bag;
            }
        }
    }

    public class PrintSchemaAsyncOperationEventArgs : EventArgs
    {
        internal PrintSchemaAsyncOperationEventArgs(int a_status, IPrintSchemaTicket a_ticket)
        {
            StatusHResult = a_status;
            Ticket = a_ticket;
        }

        public int StatusHResult { get; private set; }

        public IPrintSchemaTicket Ticket { get; private set; }
    }

    internal sealed class PropertyBag : IPrinterPropertyBag
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public string GetString(string a_name)
        {
            lock (m_values)
            {
                string value;
                if (!m_values.TryGetValue(a_name, out value))
                {
                    throw new KeyNotFoundException(a_name);
                }

                return value;
            }
        }

        public void SetString(string a_name, string a_value)
        {
            lock (m_values)
            {
                m_values[a_name] = a_value;
            }
        }
    }

    internal sealed class PrinterQueue : IPrinterQueue
    {
        private readonly IPrinterPropertyBag m_properties;

        public PrinterQueue(string a_name, IPrinterPropertyBag a_properties)
        {
            Name = a_name;
            m_properties = a_properties;
        }

        public string Name { get; private set; }

        public IPrinterPropertyBag GetProperties()
        {
            return m_properties;
        }
    }

    internal sealed class PrinterExtensionRequest : IPrinterExtensionRequest
    {
        /// <summary>
        /// Cancel and Complete do nothing in this stub; in the printer-extension host they end the
        /// request.
        /// </summary>
        public void Cancel(int a_hr, string a_logMessage)
        {
        }

        public void Complete()
        {
        }
    }

    internal sealed class PrintSchemaTicket : IPrintSchemaTicket, IPrintSchemaCapabilities
    {
        private string m_xml;

        public PrintSchemaTicket(string a_xml)
        {
            m_xml = a_xml;
        }

        internal static string Empty(string a_root)
        {
            return "<psf:" + a_root + " xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" version=\"1\" />";
        }

        public IPrintSchemaCapabilities GetCapabilities()
        {
            return new PrintSchemaTicket(Empty("PrintCapabilities"));
        }

        public Stream GetReadStream()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(m_xml));
        }

        /// <summary>
        /// What is written replaces the ticket when the stream is closed.
        /// </summary>
        public Stream GetWriteStream()
        {
            return new WriteStream(this);
        }

        public void NotifyXmlChanged()
        {
        }

        public IPrintSchemaAsyncOperation ValidateAsync()
        {
            // S_PT_NO_CONFLICT: the ticket is valid as it is.
            return new Operation(this, 0x40001);
        }

        public IPrintSchemaAsyncOperation CommitAsync(IPrintSchemaTicket a_ticket)
        {
            using (StreamReader reader = new StreamReader(a_ticket.GetReadStream()))
            {
                m_xml = reader.ReadToEnd();
            }

            return new Operation(this, 0);
        }

        private sealed class WriteStream : MemoryStream
        {
            private readonly PrintSchemaTicket m_ticket;

            public WriteStream(PrintSchemaTicket a_ticket)
            {
                m_ticket = a_ticket;
            }

            protected override void Dispose(bool a_disposing)
            {
                m_ticket.m_xml = Encoding.UTF8.GetString(ToArray());
                base.Dispose(a_disposing);
            }
        }

        private sealed class Operation : IPrintSchemaAsyncOperation
        {
            private readonly IPrintSchemaTicket m_ticket;

            private readonly int m_status;

            public Operation(IPrintSchemaTicket a_ticket, int a_status)
            {
                m_ticket = a_ticket;
                m_status = a_status;
            }

            public event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;

            /// <summary>
            /// Completed is raised inside Start, before it returns, so handlers added after Start
            /// never run in this stub.
            /// </summary>
            public void Start()
            {
                Completed?.Invoke(this, new PrintSchemaAsyncOperationEventArgs(m_status, m_ticket));
            }
        }
    }
}
