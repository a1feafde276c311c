namespace MELLATEC
{
    /// <summary>
    /// Names the spooler service uses: JSON keys and values, the session's configuration
    /// methods and keys, and its error texts.
    /// </summary>
    public static class LORSAVANNick
    {
        public const string @false = "false";
        public const string @true = "true";
        public const string @object = "object";
        public const string array = "array";
        public const string Appp_ConfO = "Appp_ConfO";
        public const string Appp_WconfO = "Appp_WconfO";
        public const string ProcessFailed = "ProcessFailed";
        public const string invalid_parameter = "invalid_parameter";
        public const string system_language = "system_language";
        public const string user_customPaperSizes = "user_customPaperSizes";
        public const string uid = "uid";
        public const string width = "width";
        public const string height = "height";
        public const string unit = "unit";
        public const string downloaded = "downloaded";
    }

    public static class XmlNick
    {
        /// <summary>
        /// The print schema's name attribute, also the key of a paper size's name.
        /// </summary>
        public const string PropertyName = "name";
    }

    public static class Base64
    {
        public static string Encode(string a_text)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(a_text));
        }
    }
}
