// Stand-in for the Windows Runtime device and XML APIs used by the printer services
// (Windows.Devices.Enumeration, Windows.Devices.Printers.Extensions, Windows.Data.Xml.Dom):
// device enumeration reports the printers that this machine's print system lists, and the XML
// document is System.Xml's.
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Threading.Tasks;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        private DeviceInformation(string a_name)
        {
            Properties = new Dictionary<string, object>
            {
                { "System.ItemNameDisplay", a_name },
                { "System.Devices.ContainerId", new Guid(global::System.Security.Cryptography.MD5.Create().ComputeHash(global::System.Text.Encoding.UTF8.GetBytes(a_name))) },
                { "System.Devices.DriverPackageProvider", null }
            };
        }

        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        public static Task<DeviceInformationCollection> FindAllAsync(string a_aqs)
        {
            return FindAllAsync(a_aqs, new string[0]);
        }

        /// <summary>
        /// "System.ItemNameDisplay:=\"name\"" selects one printer by name; any other query lists them all.
        /// </summary>
        public static Task<DeviceInformationCollection> FindAllAsync(string a_aqs, IEnumerable<string> a_properties)
        {
            const string byName = "System.ItemNameDisplay:=\"";
            // Only this exact name form is read from the query; Windows evaluates the whole AQS
            // string.
            string name = a_aqs.StartsWith(byName) ? a_aqs.Substring(byName.Length).TrimEnd('"') : null;
            List<string> printers = new List<string>();
            try
            {
                printers.AddRange(global::System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>());
            }
            catch (Exception)
            {
                // No print system on this machine: no printers.
            }

            return Task.FromResult(new DeviceInformationCollection(printers.Where(p => name == null || p == name).Select(p => new DeviceInformation(p)).ToList()));
        }
    }

    public sealed class DeviceInformationCollection
    {
        private readonly List<DeviceInformation> m_devices;

        internal DeviceInformationCollection(List<DeviceInformation> a_devices)
        {
            m_devices = a_devices;
        }

        public int Count
        {
            get { return m_devices.Count; }
        }

        public DeviceInformation this[int a_index]
        {
            get { return m_devices[a_index]; }
        }
    }
}

namespace Windows.Devices.Enumeration.Pnp
{
    public enum PnpObjectType
    {
        DeviceContainer
    }

    /// <summary>
    /// A device container: this machine reports no value for the properties asked for.
    /// </summary>
    public sealed class PnpObject
    {
        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        public static Task<PnpObject> CreateFromIdAsync(PnpObjectType a_type, string a_id, IEnumerable<string> a_properties)
        {
            return Task.FromResult(new PnpObject { Properties = a_properties.ToDictionary(p => p, p => (object)null) });
        }
    }
}

namespace Windows.Devices.Printers.Extensions
{
    public static class PrintExtensionContext
    {
        /// <summary>
        /// The printer's context: its queue name.
        /// </summary>
        public static object FromDeviceId(string a_deviceId)
        {
            return a_deviceId;
        }
    }
}

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        string InnerText { get; }
    }

    public class XmlElement : IXmlNode
    {
        internal XmlElement(global::System.Xml.XmlNode a_node)
        {
            Node = a_node;
        }

        internal global::System.Xml.XmlNode Node { get; private set; }

        public string InnerText
        {
            get { return Node.InnerText; }
        }
    }

    internal sealed class XmlNode : IXmlNode
    {
        private readonly global::System.Xml.XmlNode m_node;

        public XmlNode(global::System.Xml.XmlNode a_node)
        {
            m_node = a_node;
        }

        public string InnerText
        {
            get { return m_node.InnerText; }
        }
    }

    public sealed class XmlDocument
    {
        private readonly global::System.Xml.XmlDocument m_document = new global::System.Xml.XmlDocument();

        public void LoadXml(string a_xml)
        {
            m_document.LoadXml(a_xml);
        }

        /// <summary>
        /// a_namespaces declares prefixes as xmlns:p="uri" pairs; a plain xmlns="uri" is the
        /// default namespace, which the path's unprefixed names are in.
        /// </summary>
        public IXmlNode SelectSingleNodeNS(string a_xpath, object a_namespaces)
        {
            global::System.Xml.XmlNamespaceManager manager = new global::System.Xml.XmlNamespaceManager(m_document.NameTable);
            string path = a_xpath;
            foreach (global::System.Text.RegularExpressions.Match declaration in global::System.Text.RegularExpressions.Regex.Matches(Convert.ToString(a_namespaces), "xmlns(?::(\\w+))?=[\"']([^\"']*)[\"']"))
            {
                string prefix = declaration.Groups[1].Success ? declaration.Groups[1].Value : "d";
                manager.AddNamespace(prefix, declaration.Groups[2].Value);
                if (!declaration.Groups[1].Success)
                {
                    path = global::System.Text.RegularExpressions.Regex.Replace(path, "(^|/)(\\w+)(?=/|$|\\[)", "$1d:$2");
                }
            }

            global::System.Xml.XmlNode node = m_document.SelectSingleNode(path, manager);
            return node == null ? null : node is global::System.Xml.XmlElement ? new XmlElement(node) : (IXmlNode)new XmlNode(node);
        }
    }
}
