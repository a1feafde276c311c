namespace JBusCore
{
    public static class UriScheme
    {
        /// <summary>
        /// Host name of the driver property bag (pb://properties/...).
        /// </summary>
        public const string PROPERTIES = "properties";
    }
}
