namespace LORSAVANLogger
{
    /// <summary>
    /// The texts that the window's log entries carry: its logger name, and the messages that open
    /// and close a timed step.
    /// </summary>
    public static class LORSAVANLoggerConfig
    {
        public const string loggerName = "LORSAVAN";
        public const string perfBegin = "perf begin";
        public const string perfEnd = "perf end";
    }
}
