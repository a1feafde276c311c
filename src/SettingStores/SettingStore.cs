using LORSAVAN;

namespace SettingStores
{
	/// <summary>
	/// プリントチケットアクセス
	/// </summary>
	internal abstract class SettingStore
	{
		/// <summary>
		///  プリントチケットの値を読み出す
		/// </summary>
		public abstract string GetValue(string key);

		/// <summary>
		///  プリントチケットの値を設定
		/// </summary>
		public abstract void SetValue(string key, string value);
	}
}
