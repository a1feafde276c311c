using System.Xml.Linq;

namespace PrintTicketHelper
{
    /// <summary>
    /// The namespaces of the print schema: the framework's, and the XML schema instance one that
    /// types the values.
    /// </summary>
    public static class PSFNamespaceManager
    {
        public static readonly XNamespace ns = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
        public static readonly XNamespace xsci = "http://www.w3.org/2001/XMLSchema-instance";
    }

    /// <summary>
    /// Names of the driver's private ticket parameters and the bridge's arguments for them.
    /// </summary>
    public static class CLIPDM
    {
        public const string SETTINGS_KEY = "ns0000:JobSettings";
        public const string EXTRA_KEY = "ns0000:JobExtra";
        public const string EXTRACTGIME_KEY = "ns0000:JobExtraTime";
        public const string LAST_SETTINGS = "lastSettings";
        public const string DEVICE_ID = "deviceID";
        public const string DEVICE_PLUGED = "devicePlugged";
        public const string ENCODING_UTF8 = "utf-8";
    }

    /// <summary>
    /// An option and one of its properties.
    /// </summary>
    public class ElementPair<TA, TB>
    {
        public readonly TA opt;

        public readonly TB prop;

        public ElementPair(TA a_opt, TB a_prop)
        {
            opt = a_opt;
            prop = a_prop;
        }
    }

    /// <summary>
    /// An option-property pair and one of its values.
    /// </summary>
    public class ElementTriple<TA, TB>
    {
        public readonly TA ev;

        public readonly TB val;

        public ElementTriple(TA a_ev, TB a_val)
        {
            ev = a_ev;
            val = a_val;
        }
    }
}
