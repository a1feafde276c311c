namespace FWLogger
{
    /// <summary>
    /// One bit a level: the configured "loglevel" is a mask of these, and an entry's "level" is
    /// one of them.
    /// </summary>
    public enum LogLevel
    {
        Trace = 1,
        Debug = 2,
        Info = 4,
        Performance = 8,
        Warning = 16,
        Error = 32,
        Test = 64
    }
}
