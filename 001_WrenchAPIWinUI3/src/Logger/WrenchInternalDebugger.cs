/*
 * Provides one shared instance of an internal debug logger, created the first time Instance is
 * read.
 */
namespace Wrench.API.WinUI3.Logger
{
    /// <summary>
    /// Internal logger used during development / might be helpful in debugging also
    /// </summary>
    class WrenchInternalDebugger
    {
        /// <summary>
        /// Stays null until Instance is first read; the private constructor makes Instance the only
        /// way to get an object.
        /// </summary>
        private static WrenchInternalDebugger? instance = null;
        private static readonly object lockObject = new();

        private WrenchInternalDebugger()
        {

        }

        internal void Log(string data, DateTime dateTime)
        {

        }

        #region WrenchInternalDebugger
        public static WrenchInternalDebugger Instance
        {
            get
            {
                if (instance == null) // if no instance has been created
                {
                    lock (lockObject) // restricts the execution of lock-body for one thread at a time
                    {
                        if (instance == null) // if during the wait for access to the lock body another thread has already created an instance
                        {
                            instance = new WrenchInternalDebugger(); // create a new instance
                        }
                    }
                }

                return instance; // return the only instance of this class
            }

        }
        #endregion
    }
}
