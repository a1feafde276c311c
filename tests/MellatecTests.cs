using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JBusType;
using LORSAVAN;
using MELLATEC;
using RenneRa;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The printer services as the start program sets them up for one printer.
    /// </summary>
    public class MellatecTests
    {
        /// <summary>
        /// Print-schema namespace shared by both XML strings and by the XNamespace that reads the
        /// edited ticket back.
        /// </summary>
        private const string Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";

        /// <summary>
        /// Copies exists only here, as a ParameterDef typed xsd:integer, and Staple's option
        /// carries selectionType and an Angle property; the ticket test relies on both.
        /// </summary>
        private const string Cap = "<psf:PrintCapabilities xmlns:psf='" + Psf + "'>"
            + "<psf:Feature name='psk:PageOrientation'><psf:Option name='psk:Portrait' /><psf:Option name='psk:Landscape' /></psf:Feature>"
            + "<psf:Feature name='ns0000:Staple'><psf:Option name='ns0000:On' selectionType='x'><psf:Property name='ns0000:Angle'><psf:Value>0</psf:Value></psf:Property></psf:Option></psf:Feature>"
            + "<psf:ParameterDef name='ns0000:Copies'><psf:Property name='psk:InitialValue'><psf:Value>xsd:integer</psf:Value></psf:Property></psf:ParameterDef>"
            + "</psf:PrintCapabilities>";

        /// <summary>
        /// Title is the only ParameterInit and Staple selects Off, so any parameter added later
        /// lands after Title and Staple has a single option to edit.
        /// </summary>
        private const string Ticket = "<psf:PrintTicket xmlns:psf='" + Psf + "'>"
            + "<psf:Feature name='psk:PageOrientation'><psf:Option name='psk:Portrait' /></psf:Feature>"
            + "<psf:Feature name='ns0000:Staple'><psf:Option name='ns0000:Off' /></psf:Feature>"
            + "<psf:ParameterInit name='ns0000:Title'><psf:Value>report</psf:Value></psf:ParameterInit>"
            + "</psf:PrintTicket>";

        public MellatecTests()
        {
            // The print ticket asks the logger for its level, which waits for a configuration.
            FWLogger.Logger.SetConfig("{\"loglevel\":0,\"logoutput\":[]}");
        }

        /// <summary>
        /// A fresh GUID per call keeps handler state apart between tests; the native name follows
        /// the same "native-" pattern that getInstanceId is given.
        /// </summary>
        private static string Start(string a_printer)
        {
            string session = Guid.NewGuid().ToString("N");
            UrlResolver resolver = Host.Program.CreateBackend(session, "native-" + session);
            Host.Program.CreatePrinterServices(resolver, session, "native-" + session, a_printer);
            return session;
        }

        /// <summary>
        /// A JsonRpcException's message comes back as the value, so expected failures compare like
        /// results; any other exception still propagates.
        /// </summary>
        private static json Call(string a_session, string a_method, params object[] a_params)
        {
            try
            {
                return Handler.GetSessionHandler(a_session).JCall(a_method, a_params);
            }
            catch (JsonRpcException e)
            {
                return e.message;
            }
        }

        [Fact]
        public void PrinterServicesAnswerForTheirPrinter()
        {
            string session = Start("Office Printer");

            Assert.Equal("Office Printer", (string)Call(session, "pg(42)::getPrinterName"));
            // Changing the context in a session changes the name getPrinterName reports
            // afterwards.
            Assert.True((bool)Call(session, "pg(42)::setPrinterContext", "Lab Printer"));
            Assert.Equal("Lab Printer", (string)Call(session, "pg(42)::getPrinterName"));
            Assert.Equal(json_t.Null, Call(session, "DEV_OK::GetPrinters").getType());
            Assert.False((bool)Call(session, "QPB::setPrinterContextById", "id"));
            // With no id on the server the printer services make one.
            Assert.True(Guid.TryParse(DSDK.getInstanceId("Office Printer", null, session, "native-" + session), out Guid id));
        }

        [Fact]
        public void UserPropertyBagKeepsNestedPaths()
        {
            string session = Start("Printer");

            Call(session, "mgmt::setResource", "pb://user/Paper/Size", "A4", "");
            Call(session, "mgmt::setResource", "pb://user/Paper/Tray", "2", "");

            Assert.Equal("A4", (string)Call(session, "mgmt::getResource", "pb://user/Paper/Size", ""));
            // Reading a parent path returns its children as one JSON object, and a missing leaf
            // reads as "" rather than failing.
            Assert.Equal("{\"Size\":\"A4\",\"Tray\":\"2\"}", Call(session, "mgmt::getResource", "pb://user/Paper", "").stringify(false));
            Assert.Equal("", (string)Call(session, "mgmt::getResource", "pb://user/Paper/Colour", ""));

            // The driver's side reads what the bag stored for the printer.
            Call(session, "mgmt::setResource", "pb://user/Paper/Size?byPass=true", "A4", "");
            // Only Size comes back: Tray was written without byPass, so the driver's side never
            // received it.
            Assert.Equal("{\"Size\":\"A4\"}", (string)Call(session, "pg(551)::getUPBProp", "Printer", "Paper"));
            // A missing key on this side gives null, unlike the empty string a missing bag path
            // gives.
            Assert.Equal(json_t.Null, Call(session, "pg(551)::getUPBProp", "Printer", "Missing").getType());
            Assert.Equal("true", (string)Call(session, "pg(551)::DocumentProperties"));
            Assert.False((bool)Call(session, "pg(551)::openedFromCPanel", "0"));
        }

        [Fact]
        public void BagsStoreANestedSetThatPassesTheCache()
        {
            // The stored bags are kept per printer, so a random name stops values from other runs
            // leaking in.
            string printer = Guid.NewGuid().ToString("N");
            string session = Start(printer);

            Call(session, "mgmt::setResource", "pb://user/Layout/NUp?byPass=true", "4", "");
            Call(session, "mgmt::setResource", "pb://queueProps/Layout/NUp?type=slice", "2", "");
            Call(session, "mgmt::setResource", "pb://queueProps/Layout/Pages?type=slice", "1", "");
            // The value comes from the slice written to queueProps, not from the user bag's "4".
            Assert.Equal("2", (string)Call(session, "mgmt::getResource", "pb://queueProps/Layout/NUp", ""));

            // A later window on the printer reads what the bags stored.
            session = Start(printer);
            // The second Start is a new session on the same printer, so these values can only come
            // from what was stored.
            Assert.Equal("4", (string)Call(session, "mgmt::getResource", "pb://user/Layout/NUp", ""));
            Assert.Equal("{\"NUp\":\"2\",\"Pages\":\"1\"}", Call(session, "mgmt::getResource", "pb://queueProps/Layout", "").stringify(false));
        }

        [Fact]
        public void SpoolerClassifiesPortsAndAddressRanges()
        {
            string session = Start("Printer");

            // Matching ignores case ("lpt1:"), a bare address counts as USB, a file path as RAW,
            // and IP_ and WSD- names as TCPIPNC.
            Assert.Equal("LPT", (string)Call(session, "pg(551)::getPortType", "lpt1:"));
            Assert.Equal("COM", (string)Call(session, "pg(551)::getPortType", "COM3:"));
            Assert.Equal("USB", (string)Call(session, "pg(551)::getPortType", "USB001"));
            Assert.Equal("USB", (string)Call(session, "pg(551)::getPortType", "10.0.0.7"));
            Assert.Equal("FILE", (string)Call(session, "pg(551)::getPortType", "FILE:"));
            Assert.Equal("RAW", (string)Call(session, "pg(551)::getPortType", "C:\\out.prn"));
            Assert.Equal("TCPIPNC", (string)Call(session, "pg(551)::getPortType", "IP_10.0.0.7"));
            Assert.Equal("TCPIPNC", (string)Call(session, "pg(551)::getPortType", "WSD-1234"));
            // An empty port name fails with invalid_parameter, which Call returns as the result.
            Assert.Equal(LORSAVANNick.invalid_parameter, (string)Call(session, "pg(551)::getPortType", ""));

            Assert.True((bool)Call(session, "pg(551)::isIPAddressInRange", "10.0.0.5", "10.0.0.1", "10.0.0.9"));
            Assert.False((bool)Call(session, "pg(551)::isIPAddressInRange", "10.0.1.5", "10.0.0.1", "10.0.0.9"));
            // An IPv6 address checked against IPv4 bounds is out of range rather than an error.
            Assert.False((bool)Call(session, "pg(551)::isIPAddressInRange", "::1", "10.0.0.1", "10.0.0.9"));
            // An address that does not parse throws FormatException, which Call would not catch,
            // so JCall is used directly.
            Assert.Throws<FormatException>(() => Handler.GetSessionHandler(session).JCall("pg(551)::isIPAddressInRange", "x", "10.0.0.1", "10.0.0.9"));
        }

        [Fact]
        public void PrintTicketEditsOptionsParametersAndExtras()
        {
            PrintTicketHelper.PrintTicket ticket = new PrintTicketHelper.PrintTicket(XElement.Parse(Cap), XElement.Parse(Ticket), "", "native-ticket");
            XNamespace psf = Psf;

            // Options are listed from the capabilities in document order, not only the one the
            // ticket selects.
            Assert.Equal(new[] { "psk:Portrait", "psk:Landscape" }, ticket.GetAllOptions("psk:PageOrientation"));
            Assert.Equal("report", ticket.GetParameterValue("ns0000:Title"));
            ticket.SetParameterValue("ns0000:Title", "memo");
            ticket.SetParameterValue("ns0000:Copies", "3");
            Assert.Equal("memo", ticket.GetParameterValue("ns0000:Title"));
            // Setting Copies, which the ticket lacked, adds one ParameterInit after Title whose
            // Value takes its xsi:type from the capabilities' InitialValue.
            XElement copies = ticket.GetPrintTicketAsXNode().Element(psf + "ParameterInit").ElementsAfterSelf().Single();
            Assert.Equal("xsd:integer", (string)copies.Element(psf + "Value").Attribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "type"));
            Assert.Equal("3", ticket.GetParameterValue("ns0000:Copies"));
            // Unknown parameters and features throw PrintTicketException rather than returning
            // empty.
            Assert.Throws<PrintTicketHelper.PrintTicketException>(() => ticket.GetParameterValue("ns0000:Missing"));
            Assert.Throws<PrintTicketHelper.PrintTicketException>(() => ticket.GetAllOptions("psk:Missing"));
            // The Angle set under Staple leaves a single option holding 90, without the
            // capabilities' selectionType attribute.
            ticket.SetNestedPropertyValue(json.parse("[\"ns0000:Staple\"]"), "ns0000:Angle", "90");
            XElement staple = ticket.GetPrintTicketAsXNode().Elements(psf + "Feature").Single(f => (string)f.Attribute("name") == "ns0000:Staple").Elements(psf + "Option").Single();
            Assert.Equal("90", staple.Value);
            Assert.Null(staple.Attribute("selectionType"));

            ticket.SetExtraSetting("tone", "warm");
            // SetExtra merges: tone is overwritten to cold and gloss is added after it.
            ticket.SetExtra(json.parse("{\"tone\":\"cold\",\"gloss\":\"on\"}"));
            Assert.Equal("cold", ticket.GetExtraSetting("tone"));
            Assert.Equal("{\"tone\":\"cold\",\"gloss\":\"on\"}", ticket.getExtra().stringify(false));
            Assert.False(ticket.hasExtra());
        }

        /// <summary>
        /// The program's data folder, where the engine keeps each printer's files and the server
        /// settings.
        /// </summary>
        private static string DataFolder(string a_printer)
        {
            // The engine finds its data through ProgramData, which is process-wide; this is one
            // reason the tests run one at a time.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, a_printer));
            Environment.SetEnvironmentVariable("ProgramData", folder);
            return folder;
        }

        [Fact]
        public void UpgradeAtStartKeepsTheStoredSettingsOfTheUpgradedKeys()
        {
            string data = DataFolder("P");
            // Worked case: fW_proc is at version 2 and lists "paper" in upg_pro, and fw_poargs is
            // at version 1 with paper Letter, other old and gone x.
            File.WriteAllText(Path.Combine(data, "P", "fW_proc.json"), "{\"_fwversion\":\"2\",\"upg_pro\":\"[\\\"paper\\\"]\",\"paper\":\"{\\\"size\\\":\\\"A4\\\"}\",\"other\":\"new\"}");
            File.WriteAllText(Path.Combine(data, "P", "fw_poargs.json"), "{\"_fwversion\":\"1\",\"paper\":\"{\\\"size\\\":\\\"Letter\\\"}\",\"other\":\"old\",\"gone\":\"x\"}");
            File.WriteAllText(Path.Combine(data, "server.json"), "{\"canMenuFwVersionSv\":\"3\"}");

            Start("P");
            string merged = File.ReadAllText(Path.Combine(data, "P", "fw_poargs.json"));
            // The next start upgrades from the merge, which gives it again.
            Start("P");

            // The merge keeps fw_poargs' version and values (Letter, old), drops "gone", which
            // fW_proc lacks, and appends upg_pro.
            Assert.Equal("{\"_fwversion\":\"1\",\"paper\":\"{\\\"size\\\":\\\"Letter\\\"}\",\"other\":\"old\",\"upg_pro\":\"[\\\"paper\\\"]\"}", merged);
            // Starting again over the merged file must leave it byte for byte the same.
            Assert.Equal(merged, File.ReadAllText(Path.Combine(data, "P", "fw_poargs.json")));
        }

        [Fact]
        public void PrintTicketServiceIsBuiltFromThePrintersOrderData()
        {
            string data = DataFolder("P");
            // JobExtra holds a JSON string that becomes the ticket's extras.
            File.WriteAllText(Path.Combine(data, "P", "order.json"), "{\"Title\":\"report\",\"ns0000:JobExtra\":\"{\\\"toner\\\":\\\"eco\\\"}\"}");
            string session = Start("P");

            // Passing true builds the ticket service under the fixed GUID namespace used below.
            Assert.True((bool)Call(session, "DEV_OK::initPTResolver", true));
            Assert.True((bool)Call(session, "d055af17-c08c-493b-bc52-6f1e00dd074d::setParameterValue", "Title", "memo"));
            // The JSON form still shows the order data as loaded ("report"), not the edit just
            // made.
            Assert.Equal("{\"Title\":\"report\",\"ns0000:JobExtra\":\"{\\\"toner\\\":\\\"eco\\\"}\"}", Call(session, "d055af17-c08c-493b-bc52-6f1e00dd074d::getPrintTicketJSON").stringify(false));
            // Without a reset the ticket service that is there stays.
            Assert.True((bool)Call(session, "DEV_OK::initPTResolver", false));
            // The edit to memo survives an initPTResolver(false) call, so the service was not
            // rebuilt.
            Assert.Contains("<psf:Value>memo</psf:Value>", (string)Call(session, "d055af17-c08c-493b-bc52-6f1e00dd074d::getPrintTicket"));
            Call(session, "mgmt::setResource", "alvizo://tone", "warm", "");
            Assert.Equal("{\"toner\":\"eco\",\"tone\":\"warm\"}", Call(session, "d055af17-c08c-493b-bc52-6f1e00dd074d::getExtra").stringify(false));
            Call(session, "d055af17-c08c-493b-bc52-6f1e00dd074d::setExtra", json.parse("{\"toner\":\"draft\"}"));
            Assert.Equal("draft", (string)Call(session, "mgmt::getResource", "alvizo://toner", ""));
        }

        [Fact]
        public void SpoolerChecksAddressesAndKeepsThePortsItAdds()
        {
            string session = Start("Printer");

            Assert.True((bool)Call(session, "pg(551)::isValidIPAddress", "10.1.2.3"));
            Assert.True((bool)Call(session, "pg(551)::isValidIPAddress", "fe80::1"));
            // An octet above 255 is rejected, while IPv6 is accepted.
            Assert.False((bool)Call(session, "pg(551)::isValidIPAddress", "300.1.1.1"));
            Assert.Equal("10.1.2.3", (string)Call(session, "pg(551)::getPortIPAddress", "http://10.1.2.3:631/ipp"));
            Assert.Equal("true", (string)Call(session, "pg(551)::createPort", json.parse("{\"name\":\"IP_10.0.0.9\"}")));
            // A second create with the same name reports "false"; the answers are strings, not
            // booleans.
            Assert.Equal("false", (string)Call(session, "pg(551)::createPort", json.parse("{\"name\":\"IP_10.0.0.9\"}")));
            // With no Address given, the address is taken from the IP_ name.
            Assert.Equal("10.0.0.9", (string)Call(session, "pg(551)::GetPortInfo", "IP_10.0.0.9")["Address"]);
            Call(session, "pg(551)::createPort", json.parse("{\"name\":\"WSD-4f2a\",\"Address\":\"10.0.0.8\"}"));
            Assert.Equal("10.0.0.8", (string)Call(session, "pg(551)::getPortIPAddress", "WSD-4f2a"));
            // An unknown port gives an empty address rather than an error.
            Assert.Equal("", (string)Call(session, "pg(551)::getPortIPAddress", "WSD-0000"));
            Assert.Equal("false", (string)Call(session, "pg(551)::DeleteCustomPaperSize", "Mine", ""));
        }

        [Fact]
        public void UserBagReadsTheStoreItsContextGives()
        {
            string session = Guid.NewGuid().ToString("N");
            string native = "native-" + session;
            // Only the back end is created here, so the resolvers below can be built with each mix
            // of printer name and context.
            UrlResolver resolver = Host.Program.CreateBackend(session, native);
            new JBusCore.JBusBridge(native).JCall("SetPrinterDataAsString", "Named", "Tray", "2");
            Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs context = new Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs(session);
            context.UserProperties.SetString("Tray", "[3]");

            // With no context the bag reads the printer data set through the bridge for that
            // printer.
            Assert.Equal("2", (string)new UserPropertyBagResolver(resolver, "Named", null, session, native).ResolveGet(new Uri("pb://user/Tray"), null).Result);
            // With a context its user properties win, and the stored "[3]" comes back parsed as
            // Binary.
            Assert.Equal(json_t.Binary, new UserPropertyBagResolver(resolver, "Named", context, session, native).ResolveGet(new Uri("pb://user/Tray"), null).Result.getType());
            // Another printer name, or an empty one, finds nothing and reads as "".
            Assert.Equal("", (string)new UserPropertyBagResolver(resolver, "Other", null, session, native).ResolveGet(new Uri("pb://user/Tray"), null).Result);
            Assert.Equal("", (string)new UserPropertyBagResolver(resolver, "", null, session, native).ResolveGet(new Uri("pb://user/Tray"), null).Result);
        }
    }
}
