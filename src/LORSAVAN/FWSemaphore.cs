using System.Threading;

namespace LORSAVAN
{
    /// <summary>
    /// A latch: waitReady blocks until ready has been called once, then every wait passes.
    /// </summary>
    public class FWSemaphore
    {
        private readonly ManualResetEvent m_ready = new ManualResetEvent(false);

        public void ready()
        {
            m_ready.Set();
        }

        public bool waitReady()
        {
            return m_ready.WaitOne();
        }
    }
}
