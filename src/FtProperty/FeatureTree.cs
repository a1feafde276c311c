namespace FtProperty
{
    public static class FeatureTree
    {
        public static class UserChannel
        {
            /// <summary>
            /// Host name of the user property bag (pb://user/...).
            /// </summary>
            public const string Host = "user";
        }
    }

    public static class Constants
    {
        /// <summary>
        /// The bridge command that turns property text into JSON, and its "string to JSON" mode
        /// ("GJ" is the other way).
        /// </summary>
        public static class Value
        {
            public const string Update = "Value.Update";
            public const string SJ = "SJ";
        }
    }
}
