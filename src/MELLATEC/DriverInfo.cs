/*
 * JSON-RPC service, registered under the namespace "DRIVER" by default, that reports the printer
 * this session works with. Each instance opens one JBus bridge on the native session at
 * construction. The printer name comes from a printer-extension event context when one is set, by
 * the second constructor or later by setPrinterContext. Otherwise it comes from the name passed to
 * the first constructor.
 */
using RenneRa;
using LORSAVAN;
using JBusType;

namespace MELLATEC
{
	/// <summary>
	/// 開発者ツールのコンテキスト
	/// </summary>
	public class DriverInfo : JsonRpcService
	{
		/// <summary>
		/// JBus ブリッジ
		/// </summary>
		private JBusCore.JBusBridge mJBusBridge;
		/// <summary>
		/// 画面のイベントコンテクスト
		/// </summary>
		private Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs mEventArgs;

		/// <summary>
		/// 印刷セッションID
		/// </summary>
		private string mPrintSessionId;

		/// <summary>
		/// プリンター名
		/// </summary>
		private string mPrinterName = "";
		/// <summary>
		/// ネイティブセッション
		/// </summary>
		private string mNativeSessionID;

		/// <summary>
		/// [コンストラクタ]
		/// 開発者ツールのコンテキスト
		/// </summary>
		public DriverInfo(string a_sessionId, string nativeSessionID, string a_printerName, string a_ns = "DRIVER") : base(a_sessionId, a_ns, true, false)
		{
			// No event context is set here, so getPrinterName returns a_printerName until
			// setPrinterContext is called.
			mPrintSessionId = a_sessionId;
			mPrinterName = a_printerName;
			mNativeSessionID = nativeSessionID;
			mJBusBridge = new JBusCore.JBusBridge(mNativeSessionID);
		}

		/// <summary>
		/// [コンストラクタ]
		/// 開発者ツールのコンテキスト
		/// </summary>
		public DriverInfo(string a_sessionId, string nativeSessionID, Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs a_context, string a_ns = "DRIVER") : base(a_sessionId, a_ns, true, false)
		{
			// mPrintSessionId and mPrinterName are not set here, and mPrinterName keeps its
			// empty-string initializer.
			mEventArgs = a_context;
            mNativeSessionID = nativeSessionID;
			mJBusBridge = new JBusCore.JBusBridge(mNativeSessionID);
		}

		/// <summary>
		/// プリンター名を取得
		/// </summary>
		[JsonRpcMethod("", "")]
		public string getPrinterName()
		{
			// A context set by setPrinterContext takes precedence over the constructor name, even
			// on an instance built with a name.
			if (mEventArgs != null)
				return mEventArgs.Queue.Name;
			else
				return mPrinterName;
		}

		/// <summary>
		/// プリンターコンテキストを設定
		/// </summary>
		[JsonRpcMethod("", "")]
		public bool setPrinterContext(string a_printerID)
		{
            // Nothing here catches exceptions, so the method returns true only when resolving the
            // device ID succeeds.
            object a_context = Windows.Devices.Printers.Extensions.PrintExtensionContext.FromDeviceId(a_printerID);
			// Replaces any earlier context.
			mEventArgs = new Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs(a_context);
			return true;
		}
	}
}
