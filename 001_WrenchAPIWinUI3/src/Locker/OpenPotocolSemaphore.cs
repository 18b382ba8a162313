/*
 * Runs commands one at a time by wrapping a single SemaphoreSlim in WaitAsync and Release.
 * WaitAsync waits for the slot and then marks that a holder is inside. Release frees the slot only
 * when that mark is set and then clears it, so a Release with no matching WaitAsync, or a second
 * Release, does nothing. Callers must await WaitAsync before sending a command and call Release
 * once that command's work is done.
 */
using System.Threading;

namespace Wrench.API.WinUI3.Locker
{
    /// <summary>
    /// OpenPotocolSemaphore is a singleton class with the sole purpose to make sure that
    /// commands requested via open protocol are executed serially in the order they were called.
    /// Without this semaphore the new command would take priority over the ongoing command.
    /// </summary>
    class OpenPotocolSemaphore
    {
        SemaphoreSlim semaphoreSlim;
        private static OpenPotocolSemaphore? instance = null;
        private static readonly object lockObject = new();
        /// <summary>
        /// WaitAsync sets this once the slot is taken and Release clears it. It keeps the semaphore
        /// count from rising above 1, which SemaphoreSlim itself would allow because no maximum
        /// count is set.
        /// </summary>
        private bool isExecutionInCriticalSection = false;

        private OpenPotocolSemaphore()
        {
            semaphoreSlim = new SemaphoreSlim(1);
        }

        internal void Release()
        {
            if (isExecutionInCriticalSection)
            {
                isExecutionInCriticalSection = false;
                semaphoreSlim.Release();
            }
        }

        internal async Task WaitAsync()
        {
            await semaphoreSlim.WaitAsync();
            isExecutionInCriticalSection = true;
        }

        #region OpenPotocolSemaphore
        public static OpenPotocolSemaphore Instance
        {
            get
            {
                if (instance == null) // if no instance has been created
                {
                    lock (lockObject) // restricts the execution of lock-body for one thread at a time
                    {
                        if (instance == null) // if during the wait for access to the lock body another thread has already created an instance
                        {
                            instance = new OpenPotocolSemaphore(); // create a new instance
                        }
                    }
                }

                return instance; // return the only instance of this class
            }
        }
        #endregion
    }
}
