/*
 * Exposes a print ticket object to JSON-RPC callers within one session, plus an exception type for
 * print ticket errors. Most RPC methods pass their arguments straight to the wrapped ticket and
 * return true, or return what the ticket reports. The only state of its own is the ticket, the
 * session's handler and a cached JSON form of the ticket. That JSON form comes from a bridge call
 * on the native session, which receives the ticket's XML as text.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Printing.Interop;
using System.Xml.Linq;
using System.Text;
using RenneRa;
using JBusType;
using JsonValue = JBusType.json;

namespace PrintTicketHelper
{
	using OfflineLegacyPrintSetupServiceRpc;

	/// <summary>
	/// JSON-RPC방식으로 PrintTicket 다루는 서비스에 대한 RPC 서비스 클래스 
	/// </summary>
	public class PrintTicketRpcService : JsonRpcService
	{
		/// <summary>
		/// Every RPC method reads or changes this one ticket, so all callers in the session share
		/// its state.
		/// </summary>
		private PrintTicket m_printTicket;
		private Handler m_handler;
		/// <summary>
		/// Cached JSON form of the ticket; it is built on first request and then handed back as is.
		/// </summary>
		private JsonValue m_printTicketJSON;
		private string m_nativeSessionID;

		// The bridge command that turns a ticket's XML into JSON, and the form it is asked for.
		private const string RPC_METHOD_JSON_GET_PRINT_TICKET_AS_STRING = "JSON.getPrintTicketAsString";
		private const string RPC_METHOD_JSON_JSONIZED_PRINT_TICKET = "jsonized";

		public PrintTicketRpcService(PrintTicket a_printTicket, string a_sessionID, string a_nativeSessionID, string a_ns = "PRINTTICKET")
			: base(a_sessionID, a_ns, true, false)
		{
			m_printTicket = a_printTicket;
			m_nativeSessionID = a_nativeSessionID;
			m_handler = Handler.GetSessionHandler(a_sessionID);

			// Fills the JSON cache at construction, so the bridge is called before any RPC request
			// arrives.
			m_printTicketJSON = getPrintTicketJSON();	//<<--처음 만들기 우해해 getPrintTicketJSON() 호출
		}

		#region "Helper Functions"
		/// <summary>
		/// Joins the string elements of a JSON array with single spaces, so ["A4","Duplex"] gives
		/// "A4 Duplex" and an empty array gives an empty string.
		/// </summary>
		private String strcat(JsonValue j)
		{
			StringBuilder builder = new StringBuilder(512);

			for (int i = 0; i < j.Count(); i++)
			{
				if (i > 0)
					builder.Append(" ");

				builder.Append((String)j[i]);
			}

			return builder.ToString();
		}
		#endregion

		#region RPC method
		[JsonRpcMethod("", "")]
		public bool setSelectedOption(String feature, String option)
		{
			m_printTicket.SetSelectedOption(feature, option);
			return true;
		}

		[JsonRpcMethod("", "")]
		public String getSelectedOption(String feature)
		{
			String option = m_printTicket.GetSelectedOption(feature);
			return option;
		}

		/// <summary>
		/// Takes the feature as a JSON value, not a single name, so the ticket can resolve a nested
		/// feature path.
		/// </summary>
		[JsonRpcMethod("", "")]
		public bool setSelectedOptionNested(JsonValue feature, String option)
		{
			m_printTicket.SetSelectedOption(feature, option);
			return true;
		}

		[JsonRpcMethod("", "")]
		public bool setNestedPropertyValue(JsonValue features, String property, String value)
		{
			m_printTicket.SetNestedPropertyValue(features, property, value);
			return true;
		}

		[JsonRpcMethod("", "")]
		public bool setOptionByScoredProperty(String feature, String scoredProperty, String value)
		{
			m_printTicket.setOptionByScoredProperty(feature, scoredProperty, value);
			return true;
		}

		[JsonRpcMethod("", "")]
		public bool setPropertyValue(String feature, String property, String value)
		{
			m_printTicket.SetPropertyValue(feature, property, value);
			return true;
		}

		[JsonRpcMethod("", "")]
		public bool setParameterValue(String param, String value)
		{
			m_printTicket.SetParameterValue(param, value);
			return true;
		}

		[JsonRpcMethod("", "")]
		public JsonValue getPrintTicketJSON()
		{
			// A conversion happens only while the cache holds a JSON null; after that, the stored
			// value is returned without a bridge call.
			if (m_printTicketJSON.getType() == json_t.Null)
			{
				JBusCore.JBusBridge bridge = new JBusCore.JBusBridge(m_nativeSessionID);
				// Sends the ticket's XML text and the "jsonized" form name to the native session,
				// and stores the reply as the cache.
				m_printTicketJSON = (JsonValue)bridge.JCall(RPC_METHOD_JSON_GET_PRINT_TICKET_AS_STRING,
					new List<JSON> { new JSON(m_printTicket.GetPrintTicketAsXNode().ToString()), new JSON(RPC_METHOD_JSON_JSONIZED_PRINT_TICKET) });
			}
			return m_printTicketJSON;
		}

		[JsonRpcMethod("", "")]
		public bool updateCapability()
		{
			m_printTicket.updateCapability();
			return true;
		}

		[JsonRpcMethod("", "")]
		public JsonValue getExtra()
		{
			JsonValue extra = m_printTicket.getExtra();
			return extra;
		}

		[JsonRpcMethod("", "")]
		public string setExtra(JsonValue a_extra)
		{
			m_printTicket.SetExtra(a_extra);
			// Signals success with the RPC layer's no-error code rather than a bool, unlike the
			// other setters.
			return JsonRpc.ERROR_NONE;
		}

		[JsonRpcMethod("", "")]
		public bool updateExtraEx(JsonValue a_ex)
		{
			m_printTicket.updateExtraEx(a_ex);
			return true;
		}

    		public bool hasExtra()
		{
			return m_printTicket.hasExtra();
		}

		[JsonRpcMethod("", "")]
		public JsonValue getPrintTicket()
		{
			// Commits the ticket first so that the XML returned below includes the changes made
			// through the setters.
			m_printTicket.Commit();
			XElement node = m_printTicket.GetPrintTicketAsXNode();
			// The XML is written without indentation and returned as a JSON string value.
			return (JsonValue)node.ToString(SaveOptions.DisableFormatting);
		}
		#endregion
	}


	public class PrintTicketException : Exception
	{
		
		public PrintTicketException(String msg)
			: base(msg)
		{
		}
		
	};

}
