using System;
using System.Runtime.InteropServices;

namespace AlviZo.LoggerWrapper.Net45
{
    public sealed class FWLoggerWrapper : IDisposable
    {
        unsafe private Logger.LoggerImpl* m_fwlogger;

        public unsafe FWLoggerWrapper()
        {
            // This instance owns the native logger until Close.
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
            Logger.LoggerImpl* logger = this.m_fwlogger;
            // Clearing the pointer after uninit makes later Close or Dispose calls skip it, so the
            // native logger is released at most once.
            if (logger != null)
            {
                Module1.logger_uninit(logger);
                this.m_fwlogger = null;
            }
        }

        public int getElapsedTime()
        {
            return Module1.logger_getElapsedTime();
        }
        unsafe public void StartTimer()
        {
            Module1.logger_startTimer(this.m_fwlogger);
        }

        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // Only a true argument releases the native logger; false does nothing.
            if(A_0 == true)
                Close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize((object)this);
        }
    }
}
