/*
 * Provides a static logging facade over one lazily created FWLoggerWrapper, configured from a JSON
 * string and written to through level methods that turn each message into a JSON object. SetConfig
 * fills in default outputs and filters, hands the result to the wrapper under a lock, caches the
 * level bit mask, and then releases any thread blocked in GetCurrentLogLevel. Each level method
 * checks its bit in the cached mask, or logs anyway while no configuration has been applied. It
 * then adds a trace entry for the call site. Close disposes the wrapper and resets all the shared
 * state, so SetConfig must run again before levels are filtered.
 */
using JBusType;
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using AlviZo.LoggerWrapper.Net45;


namespace FWLogger
{
    public class Logger
    {

        private Logger()
        {
        }

        /// <summary>
        /// padlock guards both the lazy creation of the wrapper and the SetConfig call into it, so
        /// a configuration is never applied to a wrapper that is still being created.
        /// </summary>
        private static readonly object padlock = new object();
        private static readonly object loglock = new object();

        /// <summary>
        /// volatile so the unlocked null check in LoggerInstance sees a fully constructed wrapper
        /// published by another thread.
        /// </summary>
        private static volatile FWLoggerWrapper logger;
 
        /// <summary>
        /// Set to false by SetConfig when the wrapper reports level 0, and set back to true by
        /// Close.
        /// </summary>
        private static bool enabled = true;
        /// <summary>
        /// While false, every level method forwards its message unfiltered and GetCurrentLogLevel
        /// blocks; SetConfig sets it only after a successful configuration.
        /// </summary>
        private static bool initDone = false;
        /// <summary>
        /// -1 has every bit set, so any bit test against it passes; it is the value before
        /// configuration and after Close.
        /// </summary>
        private static int loglevel = -1;

        /// <summary>
        /// A manual-reset event, so once SetConfig sets it, every current and later waiter passes
        /// until Close resets it.
        /// </summary>
        private static ManualResetEvent waitSpot = new ManualResetEvent(false);



        public static void StartTimer()
        {
            LoggerInstance.StartTimer();
        }

        /// <summary>
        /// Only this class can change the value; SetConfig turns it off for level 0.
        /// </summary>
        public static bool Enabled
        {
            get { return enabled; }
            private set { enabled = value; }
        }
            
        private static int CurrentLogLevel()
        {
            return LoggerInstance.GetLogLevel(); 
        }

        public static int GetCurrentLogLevel()
        {
            // Waits with no timeout, so a thread calling this before any SetConfig waits until one
            // has run, whether it succeeded or failed.
            if (!initDone)
            {
                waitSpot.WaitOne();
            }
            return loglevel;
        }

        /// <summary>
        /// Double-checked locking: the outer check avoids the lock once the wrapper exists, and the
        /// inner check stops two threads that both saw null from creating two wrappers.
        /// </summary>
        private static FWLoggerWrapper LoggerInstance
        {
            get
            {
                if (logger == null)
                {
                    lock (padlock)
                    {
                        if (logger == null)
                        {

                            logger = new FWLoggerWrapper();
                        }
                    }
                }
                return logger;
            }
            // Close assigns null here so that the next access creates a new wrapper.
            set
            {
                logger = value;
            }
        }

        public static int getLogSize()
        {
            return LoggerInstance.getLogSize();
        }

        /// <summary>
        /// Builds a new JSON object holding only the known keys, with defaults for logoutput and
        /// logfilter, and applies it. If applying fails, initDone stays false and the event stays
        /// set, so GetCurrentLogLevel returns the old cached level at once instead of blocking.
        /// </summary>
        public static void SetConfig(String sconfig )
        {
            json config = json.parse(sconfig);

            json nl = new json(JBusType.json_t.Object);
            // Logger level
            if (config.ContainsKey("loglevel"))
                nl["loglevel"] = config["loglevel"];

            // Log Outputs
            if (config.ContainsKey("logoutput"))
            {
                // Each output of type "file" that has params.filename gets its environment
                // variables expanded in place, so "%TEMP%\\a.log" becomes a full path. Outputs of
                // other types pass through unchanged.
                for (int i = 0; i < config["logoutput"].Count(); i++)
                {
                    json output = config["logoutput"];
                    json logger = output[i];
                    string type = (string)logger["type"];
                    switch (type)
                    {
                        case "file":
                            if (logger.ContainsKey("params"))
                            {
                                json parms = logger["params"];
                                if (parms.ContainsKey("filename"))
                                {
                                    parms["filename"] = Environment.ExpandEnvironmentVariables((string)parms["filename"]);
                                }
                            }
                            break;
                    }
                }
                nl["logoutput"] = config["logoutput"];
            }
            else
            {
                // With no logoutput key, a single file output is written to the roaming AppData
                // folder.
                json ndef = new json(JBusType.json_t.Array);
                json odef = new json(JBusType.json_t.Object);
                odef["type"] = "file";
                odef["params"] = new json(JBusType.json_t.Object);
                json pdef = odef["params"];
                // The "B" format gives a braced, hyphenated GUID, so each call produces a new file
                // name such as FW5_<AppId>_{…}.log, or FW5_{…}.log without AppId.
                string guidString = Guid.NewGuid().ToString("B");
                string appPrefix = "";
                if (config.ContainsKey("AppId"))
                {
                    appPrefix = (string)config["AppId"] + "_";
                }
                pdef["filename"] = Environment.ExpandEnvironmentVariables("%APPDATA%") + "\\FW5_" + appPrefix + guidString + ".log";
                ndef.push(odef);
                nl["logoutput"] = ndef;
            }

            // Log Filtering
            if (config.ContainsKey("logfilter"))
                nl["logfilter"] = config["logfilter"];
            else
            {
                // With no logfilter key, the default is a single filter of type "pipe".
                json ndef = new json(JBusType.json_t.Array);
                json odef = new json(JBusType.json_t.Object);
                odef["type"] = "pipe";
                ndef.push(odef);
                nl["logfilter"] = ndef;
            }
            // Inclusions
            if (config.ContainsKey("logmodule"))
                nl["logmodule"] = config["logmodule"];
            // Both the inclusion key and its "!"-prefixed form are copied as given, without
            // checking.
            if (config.ContainsKey("!logmodule"))
                nl["!logmodule"] = config["!logmodule"];
            if (config.ContainsKey("logsize"))
                nl["logsize"] = config["logsize"];

            // The original exception is caught here and its message is dropped from the rethrown
            // one.
            lock (padlock)
            {
                try
                {
                    LoggerInstance.SetConfig(nl);

                } catch (Exception ex)
                {
                    // The native exception is replaced, so its type and message do not reach the
                    // caller. Threads waiting for the level are released all the same.
                    waitSpot.Set();
                    throw new Exception("Can't create/open logger file");
                }
            }
            
            // Read back from the wrapper rather than from the JSON, so the cached mask is whatever
            // level the wrapper accepted.
            loglevel = CurrentLogLevel();
            if (loglevel == 0)
                Enabled = false;

            // Set after loglevel, so a reader that sees initDone as true is not left with the
            // placeholder -1.
            initDone = true;

            waitSpot.Set();
        }

        /// <summary>
        /// Caller attributes fill the last three parameters at compile time unless the caller
        /// passes them, as the other level methods do.
        /// </summary>
        public static void TraceLog(json message, 
            String module = "", 
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string fileName = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
            // Example: if the mask has only the Error bit set, this test fails and nothing is
            // written; before configuration the !initDone term lets the message through.
            if ((loglevel & (int)LogLevel.Trace) > 0 || !initDone)
            {
                json logmessage = GetLogMessage(LogLevel.Trace, message, module);
                // The location text " member in file:line N" is appended only when the built
                // message has a "message" key whose value is null or empty. An empty object passed
                // in has no such key and gets no location.
                if (logmessage.ContainsKey("message"))
                {
                    if (String.IsNullOrEmpty((string)logmessage["message"]))
                    {
                        logmessage["message"] = (string)logmessage["message"] + String.Format(" {0} in {1}:line {2}", memberName, fileName, sourceLineNumber);
                    }
                }

                // Same override as in GetLogMessage, repeated here for the trace entry.
                if (module.Length > 0)
                    logmessage["module"] = module;

                LoggerInstance.TraceLog(logmessage);
            }
        }

        /// <summary>
        /// Debug, Info, Performance, Warning, Error and Test follow the same pattern: a bit test on
        /// their own level, then a TraceLog call with an empty object that carries this caller's
        /// location. That trace entry is itself filtered by the Trace bit.
        /// </summary>
        public static void Debug(json message,
            String module = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string fileName = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
            if ((loglevel & (int)LogLevel.Debug) > 0 || !initDone)
            {
                LoggerInstance.Debug(GetLogMessage(LogLevel.Debug, message, module));
            }
            TraceLog(new json(JBusType.json_t.Object), module, memberName, fileName, sourceLineNumber);
        }

        public static void Info(json message,
            String module = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string fileName = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
            if ((loglevel & (int)LogLevel.Info) > 0 || !initDone)
            {
                LoggerInstance.Info(GetLogMessage(LogLevel.Info, message, module));
            }
            TraceLog(new json(JBusType.json_t.Object), module, memberName, fileName, sourceLineNumber);
        }

        public static void Performance(json message,
            String module = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string fileName = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
            if ((loglevel & (int)LogLevel.Performance) > 0 || !initDone)
            {
                LoggerInstance.Performance(GetLogMessage(LogLevel.Performance, message, module));
            }
            TraceLog(  new json(JBusType.json_t.Object), module, memberName, fileName, sourceLineNumber);
        }

        public static void Warning(json message, 
            String module = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string fileName = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
            if ((loglevel & (int)LogLevel.Warning) > 0 || !initDone)
            {
                LoggerInstance.Warning(GetLogMessage(LogLevel.Warning, message, module));
            }
            TraceLog(new json(JBusType.json_t.Object), module,  memberName, fileName, sourceLineNumber);
        }

        public static void Error(json message, 
            String module = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string fileName = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
            if ((loglevel & (int)LogLevel.Error) > 0 || !initDone)
            {
                LoggerInstance.Error(GetLogMessage(LogLevel.Error, message, module));
            }
            TraceLog(new json(JBusType.json_t.Object), module,  memberName, fileName, sourceLineNumber);
        }
        public static void Test(json message,
           String module = "",
           [CallerMemberName] string memberName = "",
           [CallerFilePath] string fileName = "",
           [CallerLineNumber] int sourceLineNumber = 0)
        {
            if ((loglevel & (int)LogLevel.Test) > 0 || !initDone)
            {
                LoggerInstance.Test(GetLogMessage(LogLevel.Test, message, module));
            }
            TraceLog(new json(JBusType.json_t.Object), module, memberName, fileName, sourceLineNumber);
        }


        /// <summary>
        /// Normalises a message into an object. A JSON string becomes {"message": text}, an object
        /// is used as is, and any other JSON type is replaced by an empty object. Keys the caller
        /// already set are kept; only missing apptime, thread, level and source are added.
        /// </summary>
        private static json GetLogMessage(LogLevel severity, json message, String module = "")
        {
            json cmessage = new json(JBusType.json_t.Object);

            switch (message.getType())
            {
                case JBusType.json_t.String:
                    {
                        cmessage["message"] = message ;
                        break;
                    }
                case JBusType.json_t.Object:
                    {
                        cmessage = message;
                        break;
                    }
            }
            
            // Example: Error("disk full") from managed thread 5 yields message "disk full", thread
            // "5", level set to the Error value, and source "C#".
            if (!cmessage.ContainsKey("apptime"))
            {
                cmessage["apptime"] = LoggerInstance.getElapsedTime().ToString();
            }
            if (!cmessage.ContainsKey("thread"))
            {
                cmessage["thread"] = GetCurrentThreadId().ToString();
            }
            if (!cmessage.ContainsKey("level"))
            {
                cmessage["level"] = (int)severity;
            }
            if (!cmessage.ContainsKey("source"))
            {
                cmessage["source"] = "C#";
            }
            // A non-empty module argument always overwrites any module key the message already
            // had.
            if (module.Length > 0)
                cmessage["module"] = module;

            return cmessage;
        }

        /// <summary>
        /// After this, level methods log unfiltered again and GetCurrentLogLevel blocks until the
        /// next SetConfig.
        /// </summary>
        public static void Close()
        {
            LoggerInstance.Close();
            LoggerInstance = null;
            initDone = false;
            enabled = true;
            loglevel = -1;
            waitSpot.Reset();
        }


        private static String GetApplicationPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        private static int GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

    }


    /// <summary>
    /// Calls to these methods, and the evaluation of their arguments, are compiled in only where
    /// the ENABLE_FWLOGGER symbol is defined at the call site.
    /// </summary>
    public static class LoggerDev
    {
        [Conditional("ENABLE_FWLOGGER")]
        public static void TraceLog(String message = "",
            String module = "",
             [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The string message is passed to the json parameter of Logger.TraceLog.
            Logger.TraceLog(message,  module, memberName, sourceFilePath, sourceLineNumber);
        }
        [Conditional("ENABLE_FWLOGGER")]
        public static void Debug(String message,
            String module = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            Logger.Debug(message, module, memberName, sourceFilePath, sourceLineNumber);
        }
    }


    /// <summary>
    /// All four fields are readonly and set only in the constructor, so an instance never changes
    /// once built.
    /// </summary>
    internal sealed class DateTimePreciseSafeImmutable
    {
        internal readonly DateTime _t_observed;
        internal readonly DateTime _t_base;
        internal readonly long _s_observed;
        internal readonly long _stopWatchFrequency;

        internal DateTimePreciseSafeImmutable(DateTime t_observed, DateTime t_base, long s_observed, long stopWatchFrequency)
        {
            _t_observed = t_observed;
            _t_base = t_base;
            _s_observed = s_observed;
            _stopWatchFrequency = stopWatchFrequency;
        }
    }


}
