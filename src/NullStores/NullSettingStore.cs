/*
 * Setting store that holds nothing: reads return an empty string and writes are ignored.
 */
namespace NullStores
{
	/// <summary>　
	/// プリントチケットアクセス
	/// </summary>　
	internal class NullSettingStore : SettingStores.SettingStore
	{
		public override string GetValue(string key)
		{
			return "";
		}

		public override void SetValue(string key, string value)
		{
		}
	}
}
