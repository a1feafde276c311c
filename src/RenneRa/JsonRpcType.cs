namespace RenneRa
{
    public static class JsonRpcType
    {
        /// <summary>
        /// Error texts that services report to the page.
        /// </summary>
        public static class JSError
        {
            public const string USER_NOT_AUTHENTICATED = "USER_NOT_AUTHENTICATED";

            public const string UAC_QUERY_ERROR = "UAC_QUERY_ERROR";
        }
    }
}
