/*
 * Runs a background thread that waits on the owning isy's WatchdogEvent and raises
 * WATCHDOG_TIMEOUT to subscribers whenever no signal arrives within the timeout. The thread starts
 * in the constructor and loops until Shutdown sets the stop flag. Subscribers attach through the
 * timeout_subscribers event.
 */
using System.Threading;

namespace ISYCommon
{
    internal class isy_watchdog
    {
        #region local objects

        static uint STATUS = isy_logger.IL_ISY | isy_logger.IL_STATUS;
        static uint DEBUG1 = isy_logger.IL_ISY | isy_logger.IL_DEBUG1;
        
        void watchdog()
        {
            isy.isyEvent e = new isy.isyEvent(isy.EventTypes.WATCHDOG_TIMEOUT);
            
            // Integer division truncates, so 2500 ms is logged as 2 seconds.
            isy_logger.WriteEntry(STATUS, "Watchdog thread started for " + (m_timeout/1000).ToString() + " seconds.");
            
            // Running reports true only from this point, after the thread has actually begun,
            // until Shutdown.
            m_ready = true;

            while (!m_stopping)
            {
                try
                {
                    // m_timeout is read on every pass, so a new Timeout value applies from the
                    // next wait.
                    if (!m_isy.WatchdogEvent.WaitOne(m_timeout, false))
                    {
                        // Subscribers are raised on the watchdog thread, and again on every
                        // further silent period until a signal arrives. The field is read once,
                        // so an unsubscribe in between can't null it.
                        NotificationEvent timeout = m_timeout_subscribers;
                        if (timeout != null)
                        {
                            timeout(this, new isyEventArgs(e));
                        }
                    }
                    else
                    {
                        // After a signal the thread pauses 100 ms, then starts a fresh full-length
                        // wait.
                        Thread.Sleep(100);
                    }
                }
                catch (ThreadAbortException a)
                {
                    // The runtime rethrows ThreadAbortException at the end of this catch, so the
                    // thread still ends.
                    isy_logger.WriteEntry(DEBUG1, "Watchdog: Caught abort: " + a.Message);
                }
            }
        }
        #endregion

        #region local data
        /// <summary>
        /// Milliseconds; the constructor replaces this default.
        /// </summary>
        int m_timeout = 30000;        

        NotificationEvent m_timeout_subscribers;

        Thread m_watchdog_thread;

        bool m_ready;
        bool m_stopping;

        isy m_isy;
        #endregion

        #region subscription events

        /// <summary>
        /// Synchronized add and remove serialize subscription changes so concurrent callers don't
        /// lose a delegate.
        /// </summary>
        internal event NotificationEvent timeout_subscribers
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { m_timeout_subscribers += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { m_timeout_subscribers -= value; }
        }

        #endregion

        #region local methods

        internal isy_watchdog(isy the_isy, int timeout)
        {
            m_isy = the_isy;
         
            m_ready = false;
            m_stopping = false;

            m_timeout_subscribers = null;
            
            m_timeout = timeout;

            m_watchdog_thread = new Thread(watchdog);
            // A background thread doesn't keep the process alive.
            m_watchdog_thread.IsBackground = true;
            m_watchdog_thread.Start();
        }

        internal void Shutdown()
        {
            // The loop sees this only after its current wait ends, which can take up to m_timeout.
            m_stopping = true;

            if (m_watchdog_thread.IsAlive)
            {
                // Gives the loop one second to exit, then aborts it.
                m_watchdog_thread.Join(1000);
                m_watchdog_thread.Abort();
            }
            m_ready = false;
        }

        internal int Timeout
        {
            get { return m_timeout; }
            set
            {
                m_timeout = value;
                isy_logger.WriteEntry(STATUS, "Watchdog thread timeout: " + (m_timeout / 1000).ToString() + " seconds.");
            }
        }
        internal bool Running
        {
            get { return m_ready; }
        }

        #endregion
    }
}
