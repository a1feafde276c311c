/*
 * Wraps a native logger handle from Module1 so managed code can configure it, send JSON log
 * entries as strings, and read its level, size and timer. The constructor creates the handle and
 * most calls pass it through. Close or Dispose releases the handle and nulls the field, so any
 * later call passes a null handle.
 */
using System;
using System.Runtime.InteropServices;
using JBusType;

namespace AlviZo.LoggerWrapper.Net45
{
    public sealed class FWLoggerWrapper : IDisposable
    {
        unsafe private Logger.LoggerImpl* m_fwlogger;

        public unsafe FWLoggerWrapper()
        {
            // The native logger is created with the allocator returned by getFWAllocator, and the
            // pointer is kept until Close.
            this.m_fwlogger = (Logger.LoggerImpl*)(void*)Module1.logger_init(Module1.getFWAllocator());
        }

        private void ReleaseLogger()
        {
            Close();
        }

        unsafe public int GetLogLevel()
        {
            return Module1.logger_getLogLevel(this.m_fwlogger);
        }
        unsafe public int getLogSize()
        {
            return Module1.logger_getLogSize(this.m_fwlogger);
        }

        unsafe public void Close()
        {
            // Copying the handle to a local and nulling the field afterwards makes a second Close
            // or Dispose do nothing, rather than uninitialising the same handle twice.
            Logger.LoggerImpl* logger = this.m_fwlogger;
            if (logger != null)
            {
                Module1.logger_uninit(logger);
                this.m_fwlogger = null;
            }
        }

        /// <summary>
        /// Hands the whole configuration to the native logger, which throws when it cannot open
        /// an output.
        /// </summary>
        unsafe public void SetConfig(json a_config)
        {
            Module1.logger_setConfig(this.m_fwlogger, a_config.stringify(false));
        }

        // Each entry already carries its level; the native logger writes it as it is.
        unsafe private void Log(json a_message)
        {
            Module1.logger_log(this.m_fwlogger, a_message.stringify(false));
        }

        /// <summary>
        /// All seven methods forward the entry unchanged to Log, so which one is called makes no
        /// difference to what is sent.
        /// </summary>
        public void TraceLog(json a_message) { Log(a_message); }
        public void Debug(json a_message) { Log(a_message); }
        public void Info(json a_message) { Log(a_message); }
        public void Performance(json a_message) { Log(a_message); }
        public void Warning(json a_message) { Log(a_message); }
        public void Error(json a_message) { Log(a_message); }
        public void Test(json a_message) { Log(a_message); }

        public int getElapsedTime()
        {
            // Unlike StartTimer, this call passes no logger handle.
            return Module1.logger_getElapsedTime();
        }
        unsafe public void StartTimer()
        {
            Module1.logger_startTimer(this.m_fwlogger);
        }

        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Close runs only when disposing is true, and the class declares no finalizer, so the
            // handle is released only through Close or Dispose.
            if(disposing)
                Close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
