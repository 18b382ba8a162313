/*
 * Lets one multi-step command run at a time through its own one-slot semaphore, coordinated with
 * the shared gate that single commands and offline report transfers hold. WaitAsync first waits
 * for that shared gate and hands it straight back, so it only waits until no gated command is
 * running, then takes its own slot; Release frees that slot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Wrench.API.WinUI3.Locker;

namespace Wrench.API.WinUI3.Helper.Locker
{
    internal class MultipleCommandSemaphore
    {
        private static MultipleCommandSemaphore instance = null;
        private static readonly object lockObject = new object();
        private SemaphoreSlim semaphoreSlim;
        private bool isExecutionInCriticalSection = false;
        

        public static MultipleCommandSemaphore Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new MultipleCommandSemaphore();
                        }
                    }
                }
                return instance;
            }
        }

        private MultipleCommandSemaphore()
        {
            semaphoreSlim = new SemaphoreSlim(1);
        }

        internal void Release()
        {
            // The flag guard stops a second Release from pushing the count above one, which a
            // SemaphoreSlim created without a maximum would otherwise allow.
            if (isExecutionInCriticalSection)
            {
                isExecutionInCriticalSection = false;
                semaphoreSlim.Release();
            }
        }

        internal async Task WaitAsync()
        {
            await GenericSemaphoreObject.Instance.GenericSemaphoreSlim.WaitAsync();
            GenericSemaphoreObject.Instance.GenericSemaphoreSlim.Release();
            await semaphoreSlim.WaitAsync();
            isExecutionInCriticalSection = true;
        }

        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Release();
        }
    }
}
