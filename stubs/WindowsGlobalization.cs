// Stand-in for the Windows Runtime language settings (Windows.Globalization,
// Windows.System.UserProfile): the user's languages are this process's UI culture.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string a_languageTag)
        {
            LanguageTag = global::System.Globalization.CultureInfo.GetCultureInfo(a_languageTag).Name;
        }

        public string LanguageTag { get; private set; }
    }
}

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        public static global::System.Collections.Generic.IReadOnlyList<string> Languages
        {
            get { return new[] { global::System.Globalization.CultureInfo.CurrentUICulture.Name }; }
        }
    }
}
