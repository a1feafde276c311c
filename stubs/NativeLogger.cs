// Stand-in for the native logger that the logger wrapper (src/AlviZo/LoggerWrapper/Net45) is linked with: Module1.logger_* on
// a Logger::LoggerImpl handle. It keeps the configuration it is given and appends each entry, one
// JSON text a line, to every file output of that configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace AlviZo.LoggerWrapper.Net45.Logger
{
    public struct LoggerImpl
    {
        public int id;
    }
}

namespace AlviZo.LoggerWrapper.Net45
{
    public static unsafe class Module1
    {
        private sealed class Config
        {
            public int level = -1;

            public int size;

            public readonly List<string> files = new List<string>();
        }

        private static readonly Dictionary<int, Config> s_loggers = new Dictionary<int, Config>();

        private static readonly Stopwatch s_timer = Stopwatch.StartNew();

        private static int s_nextId;

        public static IntPtr getFWAllocator()
        {
            return IntPtr.Zero;
        }

        public static Logger.LoggerImpl* logger_init(IntPtr a_allocator)
        {
            Logger.LoggerImpl* logger = (Logger.LoggerImpl*)Marshal.AllocHGlobal(sizeof(Logger.LoggerImpl));
            lock (s_loggers)
            {
                logger->id = ++s_nextId;
                s_loggers[logger->id] = new Config();
            }

            return logger;
        }

        public static void logger_uninit(Logger.LoggerImpl* a_logger)
        {
            lock (s_loggers)
            {
                s_loggers.Remove(a_logger->id);
            }

            Marshal.FreeHGlobal((IntPtr)a_logger);
        }

        public static int logger_getLogLevel(Logger.LoggerImpl* a_logger)
        {
            return Get(a_logger).level;
        }

        public static int logger_getLogSize(Logger.LoggerImpl* a_logger)
        {
            return Get(a_logger).size;
        }

        public static int logger_getElapsedTime()
        {
            return (int)s_timer.ElapsedMilliseconds;
        }

        public static void logger_startTimer(Logger.LoggerImpl* a_logger)
        {
            s_timer.Restart();
        }

        /// <summary>
        /// Takes "loglevel", "logsize" and the "file" outputs' "params.filename"; throws when a
        /// file cannot be opened for appending.
        /// </summary>
        public static void logger_setConfig(Logger.LoggerImpl* a_logger, string a_config)
        {
            IDictionary<string, object> config = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(a_config);
            Config next = new Config();
            object value;
            if (config.TryGetValue("loglevel", out value))
            {
                next.level = Convert.ToInt32(value);
            }

            if (config.TryGetValue("logsize", out value))
            {
                next.size = Convert.ToInt32(value);
            }

            if (config.TryGetValue("logoutput", out value))
            {
                foreach (IDictionary<string, object> output in (IEnumerable)value)
                {
                    object parameters;
                    if ("file".Equals(output["type"]) && output.TryGetValue("params", out parameters)
                        && ((IDictionary<string, object>)parameters).TryGetValue("filename", out value))
                    {
                        File.AppendAllText((string)value, "");
                        next.files.Add((string)value);
                    }
                }
            }

            lock (s_loggers)
            {
                s_loggers[a_logger->id] = next;
            }
        }

        public static void logger_log(Logger.LoggerImpl* a_logger, string a_entry)
        {
            Config config = Get(a_logger);
            lock (config)
            {
                foreach (string file in config.files)
                {
                    File.AppendAllText(file, a_entry + Environment.NewLine);
                }
            }
        }

        private static Config Get(Logger.LoggerImpl* a_logger)
        {
            lock (s_loggers)
            {
                return s_loggers[a_logger->id];
            }
        }
    }
}
