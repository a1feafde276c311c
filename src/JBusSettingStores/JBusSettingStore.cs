/*
 * Reads and writes one printer's string data through a JBus bridge, opening a new bridge for each
 * call. The key DPD_KEEP_PRINTER_SETTINGS is handled separately: it is never sent as an item key,
 * and the printer key alone goes to GetPrinterData or SetPrinterData.
 */
using System;
using LORSAVAN;

namespace JBusSettingStores
{
	/// <summary>
	/// プリントチケットアクセス
	/// </summary>
	internal class JBusSettingStore : SettingStores.SettingStore
	{
		/// <summary>
		/// ネイティブセッション
		/// </summary>
		private string mNativeSessionId;

		/// <summary>
		/// プリンターキー
		/// </summary>
		private string mPrinterKey;

		public JBusSettingStore(string printerKey, string nativeSessionId)
		{
            mNativeSessionId = nativeSessionId;
			mPrinterKey = printerKey;
		}

		public override string GetValue(string key)
		{
			try
			{
				var jb = new JBusCore.JBusBridge(mNativeSessionId);
				// Only this exact key takes the keyless path, because string == compares ordinally
				// and is case-sensitive; every other key, including null, goes to the per-key
				// call.
				if (key == "DPD_KEEP_PRINTER_SETTINGS")
					return jb.JCall("GetPrinterData", mPrinterKey).asString();

				return jb.JCall("GetPrinterDataAsString", mPrinterKey, key).asString();
			}
			catch (Exception)
			{
				// Failures in either branch return null.
				return null;
			}
		}

		public override void SetValue(string key, string value)
		{
            var jb = new JBusCore.JBusBridge(mNativeSessionId);
            // This repeats the key check in GetValue so reads and writes use matching calls;
            // errors are not caught here.
            if (key == "DPD_KEEP_PRINTER_SETTINGS")
                jb.JCall("SetPrinterData", mPrinterKey, value);
			else
                jb.JCall("SetPrinterDataAsString", mPrinterKey, key, value);
		}
	}
}
