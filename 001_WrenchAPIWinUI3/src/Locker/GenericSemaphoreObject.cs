/*
 * Holds one process-wide SemaphoreSlim with an initial count of 1, so a caller who acquires it has
 * exclusive access until it calls Release. Instance creates the object on first use with a
 * double-checked lock, and GenericSemaphoreSlim always returns the same semaphore, so every caller
 * shares one gate. Acquiring and releasing are left to the caller.
 */
using System.Threading;

namespace Wrench.API.WinUI3.Locker
{
    /// <summary>
    /// GenericSemaphoreObject is a singleton class with the sole purpose to return the SemaphoreSlim object
    /// </summary>
    class GenericSemaphoreObject
    {
        SemaphoreSlim semaphoreSlim;
        private static GenericSemaphoreObject? instance = null;
        private static readonly object lockObject = new();

        private GenericSemaphoreObject()
        {
            // A count of 1 allows one holder at a time; no maximum is set, so an extra Release
            // raises the count and lets two holders in.
            semaphoreSlim = new SemaphoreSlim(1);
        }

        public SemaphoreSlim GenericSemaphoreSlim
        {
            get
            {
                return semaphoreSlim;
            }
        }

        #region GenericSemaphoreObject
        public static GenericSemaphoreObject Instance
        {
            get
            {
                if (instance == null) // if no instance has been created
                {
                    lock (lockObject) // restricts the execution of lock-body for one thread at a time
                    {
                        if (instance == null) // if during the wait for access to the lock body another thread has already created an instance
                        {
                            instance = new GenericSemaphoreObject(); // create a new instance
                        }
                    }
                }

                return instance; // return the only instance of this class
            }
        }
        #endregion
    }
}
