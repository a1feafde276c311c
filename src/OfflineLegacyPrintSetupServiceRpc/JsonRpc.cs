namespace OfflineLegacyPrintSetupServiceRpc
{
    /// <summary>
    /// Result texts of the print setup service.
    /// </summary>
    public static class JsonRpc
    {
        public const string ERROR_NONE = "";
    }
}
