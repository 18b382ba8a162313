/*
 * Holds the shared gate for an offline report transfer and frees it automatically after 40 seconds
 * without progress. WaitAsyncOrCallback takes the gate, marks it held, starts the timer and only
 * then runs the callback, so the request it sends is already serialized against other commands.
 * ResetElapsedTime restarts the countdown, so a long transfer survives as long as each gap stays
 * under 40 seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Wrench.API.WinUI3.Locker;

namespace Wrench.API.WinUI3.Helper.Locker
{
    internal class OfflineTorqueReportSemaphore
    {
        private static OfflineTorqueReportSemaphore instance = null;
        private static readonly object lockObject = new object();

        public bool IsExecutionInCriticalSection = false;
        System.Timers.Timer timer;

        public static OfflineTorqueReportSemaphore Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new OfflineTorqueReportSemaphore();
                        }
                    }
                }
                return instance;
            }
        }

        private OfflineTorqueReportSemaphore()
        {
            timer = new System.Timers.Timer(40 * 1000);// max 40 sec
            timer.Elapsed += Timer_Elapsed;
        }

        internal void Release()
        {
            // The flag lets both the timer and normal completion call Release without freeing the
            // shared gate twice; the lock keeps two threads from both seeing it set.
            lock (lockObject)
            {
                if (IsExecutionInCriticalSection)
                {
                    IsExecutionInCriticalSection = false;
                    timer.Stop();
                    GenericSemaphoreObject.Instance.GenericSemaphoreSlim.Release();
                }
            }
        }

        internal async Task WaitAsyncOrCallback(Action? callback = null)
        {
            await GenericSemaphoreObject.Instance.GenericSemaphoreSlim.WaitAsync();
            IsExecutionInCriticalSection = true;
            timer.Start();
            if (callback != null)
            {
                callback();
            }
        }

        internal void ResetElapsedTime()
        {
            timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer fires.
        /// </summary>
        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Release();
        }
    }
}
