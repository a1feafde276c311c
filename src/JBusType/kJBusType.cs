namespace JBusType
{
    public static class kJBusType
    {
        /// <summary>
        /// Keys of a network entity's status report.
        /// </summary>
        public static class NetTypeAttribute
        {
            public const string EntityName = "EntityName";
            public const string EntityIp = "EntityIp";
            public const string DeviceStatus = "DeviceStatus";
        }
    }
}
