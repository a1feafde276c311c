/*
 * Setting store over a printer property bag supplied at construction, reading and writing string
 * properties by key.
 */
using Microsoft.Samples.Printing.PrinterExtension.Types;
using JBusType;
using LORSAVAN;
using Microsoft.Win32.SafeHandles;

namespace PrinterPropertyStores
{
	/// <summary>
	/// プリントチケットアクセス
	/// </summary>
	internal class PrinterPropertyStore : SettingStores.SettingStore
	{
		/// <summary>
		/// ドライバから受け取ったプリントチケットのデータ
		/// </summary>
		private IPrinterPropertyBag mPrinterPropertyBag;

		public PrinterPropertyStore(IPrinterPropertyBag propertyBag)
		{
			mPrinterPropertyBag = propertyBag;
		}

		public override string GetValue(string key)
		{
			try
			{
				return mPrinterPropertyBag.GetString(key);
			}
			catch
			{
				// Any exception from the bag becomes null, while SetValue lets its exceptions
				// through.
				return null;
			}
		}

		public override void SetValue(string key, string value)
		{
			mPrinterPropertyBag.SetString(key, value);
		}
	}
}
