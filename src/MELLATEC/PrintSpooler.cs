/*
 * Exposes JSON-RPC methods for one printer session: it lists the printer's paper sizes from its
 * print capabilities, adds and deletes custom forms, and classifies port names and resolves them
 * to IP addresses. Most printer work is forwarded through a JBusBridge made for the native
 * session, with a call name and an argument list; per-user paper size details (unit, downloaded
 * flag) live in user configuration reached through the session Handler. Calls share state:
 * GetCustomPaperSizes rebuilds _customPaperSizes, which AddCustomPaperSize and
 * DeleteCustomPaperSize then search, so the list must be loaded before those can match anything.
 * _printerName is filled lazily from the session handler's getPrinterName, and getIPPortIPAddress
 * remembers its last port and result, which getPortType and getPortIPAddress both benefit from.
 */
using System;

using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Net;
using System.Management;

using JBusCore;
using JBusType;
using RenneRa;
using FWLogger;
using LORSAVAN;

using Windows.Devices.Enumeration;
using Windows.Devices.Enumeration.Pnp;

using PrintTicketHelper;
using System.Threading.Tasks;
using System.Printing;


using PrintTicket = PrintTicketHelper.PrintTicket;
using JsonValue = JBusType.json;
using Logger = FWLogger.Logger;

namespace MELLATEC
{
    public class PrintSpooler : JsonRpcService
    {
        /// <summary>
        /// Created in each constructor from the native session id; every native printer operation
        /// below goes through its JCall with a method name and an argument list.
        /// </summary>
        private JBusBridge _bridge;
        /// <summary>
        /// Array of paper size objects built by GetCustomPaperSizes and replaced by a fresh array
        /// on each of its calls, so the duplicate and delete lookups only see the most recently
        /// loaded state.
        /// </summary>
        private JsonValue _customPaperSizes = new JsonValue(json_t.Array);
        /// <summary>
        /// Either handed to the second constructor or built from the queue's capabilities XML in
        /// GetCustomPaperSizes; while it is null, GetCustomPaperSizes returns an empty string and
        /// DeleteCustomPaperSize deletes nothing.
        /// </summary>
        private PrintTicket _printTicket;

        private string _jsonrpcSessionId = null;
        /// <summary>
        /// Set by getPortName to the bridge's answer and cleared by SetPort.
        /// </summary>
        private string _port_name = "";
        /// <summary>
        /// Set by the first constructor and null after the second; several methods fill it from the
        /// session handler's getPrinterName when it is null or empty and keep that value for later
        /// calls.
        /// </summary>
        private string _printerName = null;
        /// <summary>
        /// Cache key for getIPPortIPAddress; paired with _lastIPAddess below.
        /// </summary>
        private string _lastPortName = "";
        /// <summary>
        /// Starts as LORSAVANNick.@false, which getIPPortIPAddress reads as nothing cached yet;
        /// after any lookup it holds the last result, including an empty string.
        /// </summary>
        private string _lastIPAddess = LORSAVANNick.@false;

        private string _nativeSessionId = null;

        /// <summary>
        /// Result cache of GetAllSupportedPrinters; once it holds at least one name it is returned
        /// without querying devices again.
        /// </summary>
        private JsonValue _list_IsAvailable_DevicePropertyそのもの_printers = new JsonValue(json_t.Array);

        /// <summary>
        /// IPAddress subclass that adds a byte-wise ordering, used by isIPAddressInRange to test
        /// inclusive address ranges.
        /// </summary>
        public class ComparibleIPAddress : IPAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public ComparibleIPAddress(byte[] address) : base(address)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ComparibleIPAddress(long address) : base(address)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ComparibleIPAddress(byte[] address, long scopeid) : base(address, scopeid)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public int CompareTo(ComparibleIPAddress value)
            {
                int result = 0;

                if (this.AddressFamily == value.AddressFamily)
                {
                    byte[] thisBytes = this.GetAddressBytes();
                    byte[] valueBytes = value.GetAddressBytes();

                    for (int i = 0; i < thisBytes.Length; i++)
                    {
                        if (thisBytes[i] < valueBytes[i])
                        {
                            result = -1;
                            break;
                        }
                        else if (thisBytes[i] > valueBytes[i])
                        {
                            result = 1;
                            break;
                        }
                    }
                }

                return result;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool IsInRange(ComparibleIPAddress rangeStartAddress, ComparibleIPAddress rangeEndAddress)
            {
                bool result = false;

                if (rangeStartAddress.AddressFamily == this.AddressFamily &&
                    rangeStartAddress.AddressFamily == rangeEndAddress.AddressFamily)
                {
                    result = (this.CompareTo(rangeStartAddress) >= 0 &&
                              this.CompareTo(rangeEndAddress) <= 0) ? true : false;
                }

                return result;
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrintSpooler(string a_printerName, string a_jsonrpcSessionId, string nativeSessionID, string a_ns = "PRINTSPOOLER")
			: base(a_jsonrpcSessionId, a_ns, true, false)
        {
            _printerName = a_printerName;
            _jsonrpcSessionId = a_jsonrpcSessionId;
            _nativeSessionId = nativeSessionID;

            _bridge = new JBusBridge(nativeSessionID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrintSpooler(PrintTicket a_pt, string a_jsonrpcSessionId, string nativeSessionID, string a_ns = "PRINTSPOOLER")
			: base(a_jsonrpcSessionId, a_ns, true, false)
        {
            _printTicket = a_pt;
            _jsonrpcSessionId = a_jsonrpcSessionId;
            _nativeSessionId = nativeSessionID;

            _bridge = new JBusBridge(nativeSessionID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void startSpoolerApps()
        {
            bool result = (bool)_bridge.JCall("startApp", "UPCPSpooler");
            if (!result)
            {
                _bridge.JCall("runApp", "UPCPSpooler", new Dictionary<string, string>() { { "hide", "true" } });
            }

            result = (bool)_bridge.JCall("startApp", "PCLSpooler");
            if (!result)
            {
                _bridge.JCall("runApp", "PCLSpooler", new Dictionary<string, string>() { { "hide", "true" } });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public JsonValue GetCustomPaperSizes()
        {
            Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);

            // Cleared first so each call's result replaces the previous list; AddCustomPaperSize
            // and the delete methods call this to refresh after changing forms.
            _customPaperSizes = new JsonValue(json_t.Array);


            // Stays true when no fresh capabilities were read (no name, no queue, or a failed
            // load); the existing ticket is then refreshed with updateCapability instead.
            bool needsToSetPrintCapabilitiesDocument = true;


            if (_printerName != null)
            {
                PrintQueue foundPrinterQueue = null;

                // Searches local queues and connected network queues by FullName; the first exact
                // match wins.
                PrintQueueCollection printerQueues = new LocalPrintServer().GetPrintQueues(new EnumeratedPrintQueueTypes[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
                foreach (PrintQueue p in printerQueues)
                {
                    if (_printerName == p.FullName)
                    {
                        foundPrinterQueue = p;
                        break;
                    }

                }

                // When no enumerated queue matches, the name is asked for directly from a
                // PrintServer.
                if (foundPrinterQueue == null)
                {
                    foundPrinterQueue = new PrintServer().GetPrintQueue(_printerName);
                }

                if (foundPrinterQueue != null)
                {
                    // A failed capabilities load is only logged; the flag stays true and any
                    // ticket from before is reused.
                    try
                    {
                        XElement printTicketXElement = XElement.Load(foundPrinterQueue.GetPrintCapabilitiesAsXml());
                        _printTicket = new PrintTicket(printTicketXElement, printTicketXElement, "", _nativeSessionId);
                        needsToSetPrintCapabilitiesDocument = false;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception - " + ex.ToString());
                    }
                }
            }

            // An empty string instead of an array tells the caller no capabilities are available.
            if (_printTicket == null)
            {
                return (JsonValue)"";
            }

            if (_printTicket != null && needsToSetPrintCapabilitiesDocument)
            {
                _printTicket.updateCapability();
            }

			String _paperSizeName, paperID;
            int width, height;
			
			// Options are read from the ticket and filtered again below by their name attribute.
			IEnumerable<XElement> allOptions = _printTicket.GetAllOptionsXElement("ns0000:PageMediaSize");
			
            foreach (XElement option in allOptions)
            {
                if (!option.Attribute(XmlNick.PropertyName).Value.ToString().Contains("ns0000:PageMediaSize")) continue;

                _paperSizeName = "";
                paperID = option.Attribute(XmlNick.PropertyName).Value;
                width = 0;
                height = 0;

                // Scans all descendants so nested property values are found; a later match
                // overrides an earlier one. Conversion failures are swallowed per element, so a
                // non-numeric width stays 0 and the option is dropped by the check below.
                foreach (XElement element in option.Descendants())
                {
                    try
                    {
                        XAttribute feature = element.Attribute(XmlNick.PropertyName);
                        if (feature != null)
                        {
                            if (feature.Value == "psk:DisplayName")
                            {
                                _paperSizeName = element.Value;
                            }
                            else if (feature.Value == "psk:MediaSizeWidth")
                            {
                                width = Convert.ToInt32(element.Value);
                            }
                            else if (feature.Value == "psk:MediaSizeHeight")
                            {
                                height = Convert.ToInt32(element.Value);
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // Options missing a display name or with zero width or height are not listed.
                if (_paperSizeName == "" || width == 0 || height == 0)
                    continue;

                // Unit values are kept Base64-encoded, the same form the stored details are
                // compared in below.
                string unit = Base64.Encode("mm");
                if ((string)jsrpch.JCall(LORSAVANNick.system_language) == Base64.Encode("ja"))
                {
                    unit = Base64.Encode("mm");
                }

                string downloaded = LORSAVANNick.@false;

                JsonValue detail = new JsonValue(json_t.Object);

                // Stored details are used only when the configuration value is an object holding
                // this display name; otherwise detail stays empty and the defaults remain.
                JsonValue allDetails = jsrpch.JCall(LORSAVANNick.Appp_ConfO, new object[] { LORSAVANNick.user_customPaperSizes, LORSAVANNick.array });
                if (allDetails.getType() == json_t.Object && allDetails.ContainsKey(_paperSizeName))
                {
                    detail = allDetails[_paperSizeName];
                }

                // A stored unit replaces the default only when it matches the accepted encoded
                // value.
                if (detail.ContainsKey(LORSAVANNick.unit))
                {
                    if ((string)detail[LORSAVANNick.unit] == Base64.Encode("mm") || (string)detail[LORSAVANNick.unit] == Base64.Encode("mm"))
                    {
                        unit = (string)detail[LORSAVANNick.unit];
                    }
                }

                if (detail.ContainsKey(LORSAVANNick.downloaded))
                {
                    downloaded = (string)detail[LORSAVANNick.downloaded];
                }

                if (_paperSizeName != "" && width != 0 && height != 0)
                {
                    // Example: an option with display name "Label 100x50", width 100000 and height
                    // 50000 and nothing stored yields name "Label 100x50", uid set to the option's
                    // name attribute, width "100000", height "50000", the default unit and
                    // downloaded LORSAVANNick.@false.
                    JsonValue item = new JsonValue(json_t.Object);
                    item[XmlNick.PropertyName] = (JsonValue)_paperSizeName;
                    item[LORSAVANNick.uid] = (JsonValue)paperID;
                    item[LORSAVANNick.width] = (JsonValue)width.ToString();
                    item[LORSAVANNick.height] = (JsonValue)height.ToString();
                    item[LORSAVANNick.unit] = (JsonValue)unit;
                    item[LORSAVANNick.downloaded] = (JsonValue)downloaded;

                    _customPaperSizes.push_back(item);
                }
            }

            return _customPaperSizes;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string AddCustomPaperSize(string a_name, float a_width, float a_height, string a_units, bool a_downloaded)
        {
            String ret = LORSAVANNick.@false;


            // Compares the untrimmed name against the list as last loaded; if GetCustomPaperSizes
            // has not run yet the list is empty and nothing matches here.
            foreach (JsonValue o in _customPaperSizes)
            {
                if ((string)o[XmlNick.PropertyName] == a_name)
                {
                    return LORSAVANNick.@true;
                }
            }


            a_name = a_name.Trim();

            // The float sizes are truncated toward zero before being sent as strings, so 210.9
            // becomes "210".
            int width = (int)a_width;
            int height = (int)a_height;
            string widthstr = width.ToString();
            string heightstr = height.ToString();

            // The bridge result is not read; success is judged by reloading the list.
            JsonValue result = (JsonValue)_bridge.JCall("addPaperSize", new List<JSON>() { new JSON(a_name), new JSON(widthstr), new JSON(heightstr), new JSON(_printerName) });


            // Reload replaces _customPaperSizes and may rebuild _printTicket from the queue.
            GetCustomPaperSizes();

            foreach (JsonValue o in _customPaperSizes)
            {
                if ((string)o[XmlNick.PropertyName] == a_name)
                {
                    ret = LORSAVANNick.@true;
                    break;
                }
            }


            if (ret == LORSAVANNick.@true)
            {
                Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);

                JsonValue detail = new JsonValue(json_t.Object);
                detail[LORSAVANNick.unit] = (JsonValue)a_units;
                detail[LORSAVANNick.downloaded] = (JsonValue)(a_downloaded ? LORSAVANNick.@true : LORSAVANNick.@false);

                JsonValue allDetails = jsrpch.JCall(LORSAVANNick.Appp_ConfO, new object[] { LORSAVANNick.user_customPaperSizes, LORSAVANNick.array });
                // A non-object value, such as when nothing has been stored yet, is replaced by an
                // empty object so the new entry can be added; existing entries for other names are
                // kept.
                if (allDetails.getType() != json_t.Object)
                {
                    allDetails = new JsonValue(json_t.Object);
                }
                allDetails[a_name] = detail;

                // The whole details object is written back as one string; the returned status is
                // not checked.
                string strObjStatus = (string)jsrpch.JCall(LORSAVANNick.Appp_WconfO, new object[] { LORSAVANNick.user_customPaperSizes, allDetails.stringify(false), LORSAVANNick.@object });
            }


            return ret;
        }
		
		
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string DeleteCustomForm(string a_name)
        {
            
			JsonValue result = (JsonValue)_bridge.JCall("deletePaperSize", new List<JSON>() { new JSON(a_name), new JSON(_printerName) });

            if ((bool)result)
            {
                GetCustomPaperSizes();
                return LORSAVANNick.@true;
            }
            return LORSAVANNick.@false;
        }		

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string DeleteCustomPaperSize(string a_name, string a_default)
        {
            for (int i = 0; i < _customPaperSizes.Count(); i++)
			{
				JsonValue paperSize = _customPaperSizes[i];

				if ((string)paperSize[XmlNick.PropertyName] == a_name)
				{
					Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);

					startSpoolerApps();

					// With no ticket, a match is skipped entirely and the method ends with
					// LORSAVANNick.@false.
					if (_printTicket != null)
					{
						JsonValue tmpXML = (JsonValue)_bridge.JCall("getUserPrintCapabilitiesAsXml", _printerName);
						// User capabilities are preferred; the system ones are asked for when the
						// bridge answers JSON null.
						if (tmpXML.getType() == json_t.Null)
						{
							tmpXML = (JsonValue)_bridge.JCall("getSystemPrintCapabilitiesAsXml", _printerName);
						}
						JsonValue tmpPaperTexture = (JsonValue)_bridge.JCall("getPrintTemperature", new object[] { _printerName, tmpXML.asJSON() });

						// The bridge's answer is parsed as XML and installed in the ticket, so the
						// selected option read next reflects the printer's current setting.
						XElement pTicketCapabilitiesXML = XElement.Parse(tmpPaperTexture.ToUTF8());
						_printTicket.setPT(pTicketCapabilitiesXML);

						String a = _printTicket.GetSelectedOption("ns0000:PageMediaSize");

						// The selection is reset only when the deleted size is the selected one
						// and is the last entry of the list. Example: with three sizes, deleting
						// the selected entry at index 2 resets it; deleting a selected entry at
						// index 0 does not.
						if ((string)paperSize[LORSAVANNick.uid] == a && i + 1 >= _customPaperSizes.Count())
						{
							_printTicket.SetSelectedOption("ns0000:PageMediaSize", a_default);
							// The ticket is serialized without formatting, turned into a DEVMODE
							// by the bridge and saved back for the printer.
							string ticketToSave = _printTicket.GetPrintTicketAsXNode().ToString(SaveOptions.DisableFormatting);
							JSON tmpJson = _bridge.JCall("DevModeFromPrintTicket", new List<JSON>() { new JSON(_printerName), new JSON(ticketToSave) });
							_bridge.JCall("savePrintCapabilities", new List<JSON>() { new JSON(_printerName), new JSON(tmpJson) });
						}

						// An empty string means nothing is stored; otherwise the stored object is
						// parsed, this name removed and the rest written back.
						JsonValue userCustomForms = jsrpch.JCall(LORSAVANNick.Appp_ConfO, new object[] { LORSAVANNick.user_customPaperSizes, LORSAVANNick.@object });

						if ((string)userCustomForms != "")
						{
							JsonValue obj_rep = JsonValue.parse((string)userCustomForms);

							obj_rep.Remove(a_name);
							string strObjStatus = (string)jsrpch.JCall(LORSAVANNick.Appp_WconfO, new object[] { LORSAVANNick.user_customPaperSizes, obj_rep.stringify(false), LORSAVANNick.@object });
						}

						// When the bridge deletion fails, the loop continues with the remaining
						// entries and the method can end with LORSAVANNick.@false.
						JsonValue result = (JsonValue)_bridge.JCall("deletePaperSize", new List<JSON>() { new JSON(a_name), new JSON(_printerName) });
						if ((bool)result)
						{
							GetCustomPaperSizes();
							return LORSAVANNick.@true;
						}
					}
				}
			}
			
            return LORSAVANNick.@false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public JsonValue EnumForms(string formType, string printerName)
        {
            printerName = string.IsNullOrEmpty(printerName) ? this._printerName : printerName;

            JsonValue result = (JsonValue)_bridge.JCall("EnumForms", new List<JSON>() { new JSON(formType), new JSON(printerName) });
			return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string DocumentProperties()
        {
            if (_printerName == null || _printerName == "")
            {
                Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                _printerName = (string)jsrpch.JCall("getPrinterName");
            }

            if (_printerName != null)
            {
				JsonValue result = (JsonValue)_bridge.JCall("DocumentProperties", new List<JSON>() { new JSON(_printerName), new JSON(true) });
				
                return LORSAVANNick.@true;
            }

            return LORSAVANNick.@false;
        }
		
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JsonValue enumPorts()
        {
            JsonValue result = (JsonValue)_bridge.JCall("EnumPorts", new List<JSON>() { });
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string createPort(JsonValue portInfo)
        {
            string result = LORSAVANNick.@false;

            JsonValue ports = enumPorts();
            string portName = (string)portInfo["name"];
            if(ports.Exists(portName))
            {
                return LORSAVANNick.@false;
            }

            result = (string)(JsonValue)_bridge.JCall("AddPort", new List<JSON>() { portInfo.asJSON() });

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public JsonValue GetPortInfo(string portName)
        {
            if (_printerName == null || _printerName == "")
            {
                Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                _printerName = (string)jsrpch.JCall("getPrinterName");
            }

            JsonValue result = (JsonValue)_bridge.JCall("GetPortInfo", new List<JSON>() { new JSON(portName), new JSON(_printerName) });
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool SetPort(string portName)
        {
            Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
            string printerName = (string)jsrpch.JCall("getPrinterName");

            JsonValue result = (JsonValue)_bridge.JCall("SetPrinterPort", new List<JSON>() { new JSON(printerName), new JSON(portName) });

            // Clears the port name last read by getPortName, since the printer's port may have
            // changed.
            _port_name = "";
            return (bool)result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PropertyData getManagementProperty(string a_scope, string a_className, string a_property, string a_wehere, string a_propertyName)
        {
            PropertyData result = null;

            // The value goes inside a single-quoted WQL literal, so backslashes are doubled and
            // quotes escaped: "a'b" becomes "a\'b", and "\\srv\q" becomes "\\\\srv\\q".
            if (a_wehere.Contains("\\"))
            {
                a_wehere = a_wehere.Replace("\\", "\\\\");
            }
            a_wehere = a_wehere.Replace("'", "\\'");

            string look = string.Format("Select * from {0} where {1} = '{2}'", a_className, a_property, a_wehere);

            ManagementObjectSearcher mos = new ManagementObjectSearcher(a_scope, look);

            ManagementObjectCollection moc = mos.Get();
            foreach (ManagementObject mo in moc)
            {
                foreach (PropertyData prop in mo.Properties)
                {
                    if (prop.Name == a_propertyName)
                    {
                        result = prop;
                    }
                }
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool isValidIPAddress(string a_address)
        {
            bool result = (isValidIPv4Address(a_address) || isValidIPv6Address(a_address));
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool isValidIPv4Address(string a_address)
        {
            bool result = false;

            try
            {
                result = (bool)_bridge.JCall("isValidIPv4Address", new List<JSON>() { new JSON(a_address) });
            }
            catch (Exception e)
            {
                result = false;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool isValidIPv6Address(string a_address)
        {
            bool result = false;

            try
            {
                result = (bool)_bridge.JCall("isValidIPv6Address", new List<JSON>() { new JSON(a_address) });
            }
            catch (Exception e)
            {
                result = false;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool printerExist(string a_PrinterName)
        {
            string tmpPrinterName = a_PrinterName;

            if (tmpPrinterName == "")
            {
                Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                tmpPrinterName = (string)jsrpch.JCall("getPrinterName");
            }

            try
            {

                string deviceSelector = "System.ItemNameDisplay:=\"" + tmpPrinterName + "\"";

                Task<bool> findPrintersTask = Task.Run(async () =>
                {
                    DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(deviceSelector);

                    if (devices.Count > 0)
                        return true;
                    else
                        return false;

                });
                // Wait blocks the calling thread; a failure in the search surfaces here and is
                // turned into the JSON-RPC error below.
                findPrintersTask.Wait();

                bool hasPrinters = findPrintersTask.Result;

                return hasPrinters;
            }
            catch
			{
                // Every failure is reported with code -32000 and LORSAVANNick.ProcessFailed.
                throw new JsonRpcException(-32000, LORSAVANNick.ProcessFailed, null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string getPortName(string a_PrinterName)
        {
            Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);

            string printerName = a_PrinterName;

            if (printerName == "")
            {
                printerName = (string)jsrpch.JCall("getPrinterName");
            }

            _port_name = (string)(JsonValue)_bridge.JCall("getPrinterPortName", new List<JSON>() { new JSON(printerName) });
            return _port_name;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public string getHostIPAddress(string a_hostname)
        {

            Logger.Info("PS.O:getHostIPAddress, a_hostname=" + a_hostname);
            string ipAddress = "";

            IPAddress[] addressList = null;

            try
            {
                addressList = Dns.GetHostAddresses(a_hostname);

            }
            catch
            {
                Logger.Error("PS.O:invalid address");
            }

            if (addressList != null && addressList.Length > 0)
            {
                for (int i = 0; i < addressList.Length; i++)
                {
                    IPAddress address = addressList[i];

                    string tmpIp = address.ToString();

                    // An IPv6 scope suffix is cut off before validation, so "fe80::1%12" becomes
                    // "fe80::1".
                    int scopeIndex = tmpIp.IndexOf("%");
                    if (scopeIndex > -1)
                    {//IPV6
                        tmpIp = tmpIp.Substring(0, scopeIndex);
                    }

                    Logger.Info("PS.O:tmpIp=" + tmpIp);
                    if (isValidIPAddress(tmpIp))
                    {
                        ipAddress = tmpIp;
                        break;
                    }

                }
            }
            Logger.Info("PS.O:ipAddress=" + ipAddress);
            return ipAddress;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string deUNCify(string a_portName)
        {
            int deUncPos = a_portName.ToLower().IndexOf(".local");


            if (deUncPos != -1)
            {
                string extracted = a_portName.Substring(0, deUncPos);
                extracted = extracted.Replace("-", ":");
                if (isValidIPv6Address(extracted))
                {
                    return extracted;
                }
            }


            return "";

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getIPPortIPAddress(string a_portName)
        {
            Logger.Info("PS.O:getIPPortIPAddress, a_portName=" + a_portName);
            string ipAddress = "";


            // Results are cached for the last port name only. A cached value is used only when it
            // differs from LORSAVANNick.@false, which is the initial value of _lastIPAddess. An
            // empty result, meaning no address was found, is also cached and returned.
            if (_lastPortName == a_portName && _lastIPAddess != LORSAVANNick.@false)
            {
                return _lastIPAddess;
            }


            // The upper-case copy is used for matching; a_portName stays as given for the cache
            // key and the deUNCify fallback.
            string tmpIpPortName = a_portName.ToUpper();

            // UNC form: two leading backslashes and a later backslash; the host is the text
            // between them. Example: "\\printsrv\queue" gives "PRINTSRV".
            if (tmpIpPortName.IndexOf("\\\\") == 0 && tmpIpPortName.LastIndexOf("\\") > 2)
            {
                tmpIpPortName = tmpIpPortName.Substring(2, tmpIpPortName.LastIndexOf("\\") - 2);

                string tmpPN = tmpIpPortName.ToLower();
                string tmpUPN = ".local";
                string tmpA = a_portName.ToLower();
                string tmpUPA = "_P1".ToLower();

                int findIndexPN = tmpPN.IndexOf(tmpUPN);
                int findIndexA = tmpA.IndexOf(tmpUPA);

                // A host ending in ".local" on a port whose name ends in "_p1" is decoded the same
                // way as deUNCify: the part before ".local" with dashes turned into colons.
                if (findIndexPN != -1 && findIndexPN == tmpPN.Length - tmpUPN.Length)
                {
                    if (findIndexA != -1 && findIndexA == tmpA.Length - tmpUPA.Length)
                    {
                        tmpIpPortName = tmpPN.Substring(0, findIndexPN);
                        tmpIpPortName = tmpIpPortName.Replace("-", ":");
                    }
                }

                // A bracketed IPv6 host is unwrapped before validation.
                if (tmpIpPortName.StartsWith("[") && tmpIpPortName.EndsWith("]"))
                {
                    tmpIpPortName = tmpIpPortName.Substring(1, tmpIpPortName.Length - 2);
                }


                // A literal address is used as is; anything else is treated as a host name and
                // resolved through DNS.
                if (isValidIPAddress(tmpIpPortName))
                {
                    ipAddress = tmpIpPortName;
                }
                else
                {
                    ipAddress = this.getHostIPAddress(tmpIpPortName);
                }
            }
            else if (tmpIpPortName.StartsWith("[") && tmpIpPortName.Contains("]") && isValidIPv6Address(tmpIpPortName))
            {
                tmpIpPortName = tmpIpPortName.Substring(1, tmpIpPortName.IndexOf("]") - 1);

                if (isValidIPAddress(tmpIpPortName))
                {
                    ipAddress = tmpIpPortName;
                }
            }
            else if (tmpIpPortName.IndexOf("HTTP://") != -1 || tmpIpPortName.IndexOf("HTTPS://") != -1)
            {
                try
                {
                    // Uri extracts the host; a bracketed IPv6 host is unwrapped and a ".local"
                    // form decoded. A parse failure leaves the address empty so the fallbacks
                    // below run.
                    Uri uri = new Uri(tmpIpPortName);
                    string host = uri.Host;

                    if (host.IndexOf("[") == 0)
                    {
                        host = host.Substring(1, host.Length - 2);
                    }

                    string hostDeunked = deUNCify(host);
                    if (hostDeunked != "")
                    {
                        host = hostDeunked;
                    }

                    if (isValidIPAddress(host))
                    {
                        ipAddress = host;
                    }
                    else
                    {
                        ipAddress = this.getHostIPAddress(host);
                    }
                }
                catch
                {
                }
            }
            else if (tmpIpPortName.IndexOf("WSD-") != -1)
            {
                // WSD ports are resolved by the bridge.
                ipAddress = (string)(JsonValue)_bridge.JCall("getPrinterWSDIPAddress", new List<JSON>() { new JSON(tmpIpPortName) });
            }
            else if (tmpIpPortName.IndexOf(":") > 0 && tmpIpPortName.IndexOf("_P1") < 0 && !isValidIPv6Address(a_portName))
            {
                tmpIpPortName = tmpIpPortName.Substring(0, tmpIpPortName.LastIndexOf(":"));

                if (tmpIpPortName.StartsWith("[") && tmpIpPortName.EndsWith("]"))
                {
                    tmpIpPortName = tmpIpPortName.Substring(1, tmpIpPortName.Length - 2);
                }

                string tmpIpPortName2 = deUNCify(tmpIpPortName);
                if (tmpIpPortName2 != "")
                {
                    tmpIpPortName = tmpIpPortName2;
                }


                if (isValidIPAddress(tmpIpPortName))
                {
                    ipAddress = tmpIpPortName;
                }
                else
                {
                    ipAddress = this.getHostIPAddress(tmpIpPortName);
                }
            }

            // Fallbacks: first the ".local" decoding of the whole port name, then the port
            // information's Address field.
            if (ipAddress == "")
            {
                ipAddress = deUNCify(a_portName);
                if (ipAddress == "")
                {
                    try
                    {
                        JsonValue portInfo;
                        bool excludeDLLCheck = false;

                        if (string.IsNullOrEmpty(_printerName))
                        {
                            Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                            _printerName = (string)jsrpch.JCall("getPrinterName");
                        }

                        // A printer name in UNC form takes the port information from
                        // getPortInfoEx; other printers use GetPortInfo.
                        if (_printerName.IndexOf("\\\\") == 0 && _printerName.LastIndexOf("\\") > 2)
                        {
                            excludeDLLCheck = true;
							Logger.Info("PS.O:getPrinterData");
                        }

                        if (excludeDLLCheck)
                        {
                            portInfo = GetPortInfoEx(a_portName);
                        }
                        else
                        {
                            portInfo = GetPortInfo(a_portName);
                        }

                        // The Address field may hold a literal address or a host name, which is
                        // resolved through DNS.
                        if (portInfo.ContainsKey("Address"))
                        {
                            tmpIpPortName = (string)portInfo["Address"];
                            if (tmpIpPortName != "")
                            {
                                if (isValidIPAddress(tmpIpPortName))
                                {
                                    ipAddress = tmpIpPortName;
                                }
                                else
                                {
                                    ipAddress = this.getHostIPAddress(tmpIpPortName);
                                }
                            }

                        }

                    }
                    catch (Exception e) { }



                }
            }

            // Empty results are cached too, so a repeated call for the same port returns the empty
            // string without retrying.
            _lastPortName = a_portName;
            _lastIPAddess = ipAddress;

            Logger.Info("PS.O:ipAddress=" + ipAddress);
            return ipAddress;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private JsonValue GetPortInfoEx(string a_portName)
        {
            JsonValue result;

            if (string.IsNullOrEmpty(_printerName))
            {
                Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                _printerName = (string)jsrpch.JCall("getPrinterName");
            }

            JsonValue portInfo = (JsonValue)_bridge.JCall("getPortInfoEx", new List<JSON>() { new JSON(a_portName), new JSON(_printerName) });
            result = portInfo;
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string getRawPortIPAddress(string a_portName)
        {
            string ipAddress = "";

            if (getPortType(a_portName) == "RAW")
            {
                try
                {
                    // Reads HostAddress of the TCP/IP printer port with this name from WMI.
                    PropertyData return_val = getManagementProperty("root\\CIMV2", "Win32_TCPIPPrinterPort", "Name", a_portName, "HostAddress");

                    if (return_val != null)
                    {
                        string returnedHostAddress = return_val.Value.ToString();
                        if (!string.IsNullOrEmpty(returnedHostAddress))
                        {
                            // The value must parse as an absolute URI; a bare address has no
                            // scheme, makes the constructor throw and is handled by the catch,
                            // which leaves the address empty so the getPortNumber step runs.
                            Uri hostUri = new Uri(returnedHostAddress);
                            if (isValidIPAddress(hostUri.Host))
                            {
                                ipAddress = hostUri.Host;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //It may occur when the port is not a raw port.

                }

                if (string.IsNullOrEmpty(ipAddress))
                {
                    // The bridge's getPortNumber answer is accepted only when it is itself a valid
                    // address.
                    string resultPortNumber = (string)(JsonValue)_bridge.JCall("getPortNumber", new List<JSON>() { new JSON(a_portName) });
                    if (isValidIPAddress(resultPortNumber))
                    {
                        ipAddress = resultPortNumber;
                    }

                }

                // Bracketed IPv6 values are unwrapped, and the ".local" form is decoded below.
                if (ipAddress.StartsWith("[") && ipAddress.Contains("]"))
                {
                    string candidate = ipAddress.Substring(1, ipAddress.IndexOf("]") - 1);

                    if (isValidIPAddress(candidate))
                    {
                        ipAddress = candidate;
                    }
                }

                if (ipAddress != "")
                {
                    string deunced = deUNCify(ipAddress);
                    if (deunced != "")
                    {
                        ipAddress = deunced;
                    }
                }


            }
            return ipAddress;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string getPortIPAddress(string a_portName)
        {
            string ipAddress = "";

            ipAddress = getIPPortIPAddress(a_portName);

            if(ipAddress == "")
            {
                ipAddress = getRawPortIPAddress(a_portName);
            }

            return ipAddress;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string getPortType(string a_portName)
        {
            string portType = "";

            if (a_portName == "")
            {
                throw new JsonRpcException(-32000, LORSAVANNick.invalid_parameter, null);
            }


            string tmpPortName = a_portName.ToUpper();


            if (tmpPortName.IndexOf("LPT") == 0)
            {
                portType = "LPT";
            }
            else if (tmpPortName.IndexOf("COM") == 0)
            {
                portType = "COM";
            }
            else if (tmpPortName.IndexOf("USB") == 0 || Regex.IsMatch(tmpPortName, "^[0-9]+"))
            {
                portType = "USB";
            }
            else if (tmpPortName.IndexOf("FILE") == 0)
            {
                portType = "FILE";
            }
            else if (tmpPortName.IndexOf("C:") == 0)
            {
                portType = "RAW";
            }
            else if (tmpPortName.IndexOf("IP_") == 0 || tmpPortName.IndexOf("WSD-") == 0)
            {
                portType = "TCPIPNC";
            }
            else if (tmpPortName.IndexOf("HTTP://") == 0)
            {
                // The address result is discarded; the call fills the cache so a later
                // getPortIPAddress for this port is answered from it.
                getIPPortIPAddress(a_portName);
                portType = "TCPIPSD";
            }
            else if (tmpPortName.IndexOf("WSD-") == 0 || tmpPortName.IndexOf("HTTPS://") == 0)
            {
                portType = "TCPIPSDV6";
            }
			else if(isValidIPv4Address (getIPPortIPAddress(a_portName)))
			{
				 portType = "TCPIPNPV6";
			}
			else if(isValidIPv6Address (getIPPortIPAddress(a_portName)))
			{
				portType = "TCPIPNPV6V6";
			}
            else if (tmpPortName.IndexOf(":") != -1)
            {
                portType = "AVENDOR";
            }
            else
            {
                JsonValue portInfo;
                bool excludeDLLCheck = false;

                // Same printer-name and UNC selection between getPortInfoEx and GetPortInfo as in
                // getIPPortIPAddress.
                if (string.IsNullOrEmpty(_printerName))
                {
                    Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                    _printerName = (string)jsrpch.JCall("getPrinterName");
                }

                if (_printerName.IndexOf("\\\\") == 0 && _printerName.LastIndexOf("\\") > 2)
                {
                    excludeDLLCheck = true;
                    Logger.Info("PS.O:getPrinterData");
                }

                if (excludeDLLCheck)
                {
                    portInfo = GetPortInfoEx(a_portName);
                }
                else
                {
                    portInfo = GetPortInfo(a_portName);
                }
                // Only the XPS Document Writer port is recognized here; every other remaining port
                // is "NONE".
                if((string)portInfo["Port"] == "Microsoft XPS Document Writer")
                {
                    portType = "xps";
                }
                else
                {
                    portType = "NONE";
                }
            }

            return portType;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("","")]
        public bool openedFromCPanel(string handle)
        {
            bool result = false;
            result = (bool)_bridge.JCall("openedFromCPanel", new List<JSON>() { new JSON(handle)});
            return result;
        }
		
		[MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("","")]
        public bool canManagePrinter()
        {
            bool result = false;
            result = (bool)_bridge.JCall("canManagePrinter", new List<JSON>() { new JSON(_printerName)});
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public JsonValue GetAllSupportedPrinters()
        {
            // A non-empty cached list is returned without a new enumeration; an empty result is
            // queried again on the next call.
            if (_list_IsAvailable_DevicePropertyそのもの_printers.Count() != 0)
            {
                return _list_IsAvailable_DevicePropertyそのもの_printers;
            }

            _list_IsAvailable_DevicePropertyそのもの_printers = new JsonValue(json_t.Array);

            string containerIdField = "System.Devices.ContainerId";
            string driverPackageProviderField = "System.Devices.DriverPackageProvider";
            string[] propertiesToRetrieve = { containerIdField, driverPackageProviderField };

            // Driver provider name read from app configuration for this native session.
            string curDrvName = (string)LORSAVAN.AppConfig.get("CurDrvName", _nativeSessionId);

            Task taskRun = Task.Run(async () =>
            {
                DeviceInformationCollection devices = await DeviceInformation.FindAllAsync("System.DeviceInterface.PrinterClass:=True", propertiesToRetrieve);

                for (int index = 0; index < devices.Count; index++)
                {
                    DeviceInformation device = devices[index];
                    string deviceName = device.Properties["System.ItemNameDisplay"] as string;

                    string driverPropertyKey = "System.Devices.DriverPath";
                    string[] requestedProperties = { driverPropertyKey };

                    string containerId = device.Properties[containerIdField].ToString();

                    // The container ID is wrapped in braces to form the ID for
                    // PnpObject.CreateFromIdAsync.
                    string containerPnpId = "{" + containerId + "}";

                    PnpObject pnpObject = await PnpObject.CreateFromIdAsync(PnpObjectType.DeviceContainer, containerPnpId, requestedProperties);

                    string driverPropertyName = "SYSTEM_DEVICE_DEVICE_DESC";
                    IReadOnlyDictionary<string, object> pnpProperties = pnpObject.Properties;

                    string[] driverPathStringArray = (string[])pnpProperties[driverPropertyKey];

                    string deviceDriverName = device.Properties["System.Devices.DriverPackageProvider"] as string;

                    // A name is added once per matching DriverPath entry, so a container listing
                    // that entry twice adds the name twice.
                    if (driverPathStringArray != null)
                    {
                        for (int i = 0; i < driverPathStringArray.Length; i++)
                        {
                            if (curDrvName == deviceDriverName && driverPathStringArray[i].Equals(driverPropertyName))
                            {
                                _list_IsAvailable_DevicePropertyそのもの_printers.push_back((JsonValue)deviceName);
                            }
                        }
                    }
                }

                // Fallback used only when the stricter match above found nothing.
                if (_list_IsAvailable_DevicePropertyそのもの_printers.Count() == 0)
                {
                    for (int i = 0; i < devices.Count; i++)
                    {
                        DeviceInformation info = devices[i];

                        string driveName = info.Properties["System.ItemNameDisplay"] as string;

                        string DevicePropertyそのもの = info.Properties["System.Devices.DriverPackageProvider"] as string;

                        if (DevicePropertyそのもの == curDrvName)
                        {
                            _list_IsAvailable_DevicePropertyそのもの_printers.push_back((JsonValue)driveName);
                        }
                    }
                }
            });

            // Blocks until both passes finish; a failure inside the task surfaces here as an
            // AggregateException.
            taskRun.Wait();

            return _list_IsAvailable_DevicePropertyそのもの_printers;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public JsonValue getUPBProp(string a_printerName, string a_key)
        {
           // Passes printer name and key to the bridge and returns its answer unchanged.
           return (JsonValue)_bridge.JCall("getUPBProp", new List<JSON>() { new JSON(a_printerName), new JSON(a_key)});

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public JsonValue getPrinterData(string a_printerName, string a_key, string a_data)
        {
			// Passes printer name, key and data to the bridge and returns its answer unchanged.
			JsonValue result = (JsonValue)_bridge.JCall("getPrinterData", new List<JSON>() { new JSON(a_printerName), new JSON(a_key), new JSON(a_data)});
			return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool isIPAddressInRange(string address, string start, string end)
        {
            ComparibleIPAddress ipAddress = new ComparibleIPAddress(IPAddress.Parse(address).GetAddressBytes());

            return ipAddress.IsInRange(new ComparibleIPAddress(IPAddress.Parse(start).GetAddressBytes()), new ComparibleIPAddress(IPAddress.Parse(end).GetAddressBytes()));
        }
		
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool needsAdmin()
        {
            if (_printerName == null || _printerName == "")
            {
                Handler jsrpch = Handler.GetSessionHandler(_jsonrpcSessionId);
                _printerName = (string)jsrpch.JCall("getPrinterName");
            }

            if (_printerName != null)
            {
                JsonValue result = (JsonValue)_bridge.JCall("needsAdmin", new List<JSON>() { new JSON(_printerName)});
                return (bool)result;
            }


            return false;
        }
    }
}
