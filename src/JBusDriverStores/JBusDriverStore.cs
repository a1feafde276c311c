/*
 * Reads and writes one printer's string data through a JBus bridge, opening a new bridge on the
 * stored native session for each call.
 */
using System;
using LORSAVAN;

namespace JBusDriverStores
{
	/// <summary>
	/// プリントチケットアクセス
	/// </summary>
	internal class JBusDriverStore : SettingStores.SettingStore
	{
		private string mPrinterKey;
		private string mNativeSessionId;

		public JBusDriverStore(string printerKey, string nativeSessionId)
		{
			mPrinterKey = printerKey;
			mNativeSessionId = nativeSessionId;
		}

		public override string GetValue(string key)
		{
			try
			{
				var jb = new JBusCore.JBusBridge(mNativeSessionId);
				return jb.JCall("GetPrinterDataAsString", mPrinterKey, key).asString();
			}
			catch (Exception)
			{
				// Any exception from creating the bridge or from the call is swallowed and
				// reported as null.
				return null;
			}
		}

		public override void SetValue(string key, string value)
		{
			var jb = new JBusCore.JBusBridge(mNativeSessionId);
			// Unlike GetValue, exceptions here reach the caller.
			jb.JCall("SetPrinterDataAsString", mPrinterKey, key, value);
		}
	}
}
