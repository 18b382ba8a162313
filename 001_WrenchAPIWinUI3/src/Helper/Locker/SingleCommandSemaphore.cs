/*
 * Holds the shared gate for one radio command, with a 40-second watchdog. WaitAsync takes the
 * gate, starts the timer and marks the gate held; Release, directly or through ResetRadio, stops
 * the timer and frees it. On timeout the connector is first told to fire its read callback, then
 * the gate is freed; a tick that belongs to an earlier command frees nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Locker;

namespace Wrench.API.WinUI3.Helper.Locker
{
    internal class SingleCommandSemaphore
    {
        private static SingleCommandSemaphore instance = null;
        private static readonly object lockObject = new object();

        private bool isExecutionInCriticalSection = false;
        private DateTime heldSince;
        System.Timers.Timer timer;
        public void ResetRadio()
        {
            Release();
        }

        public static SingleCommandSemaphore Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new SingleCommandSemaphore();
                        }
                    }
                }
                return instance;
            }
        }

        private SingleCommandSemaphore()
        {
            timer = new System.Timers.Timer(40 * 1000);// max 40 sec
            timer.Elapsed += Timer_Elapsed;
        }

        internal void Release()
        {
            // The flag makes Release idempotent, so ResetRadio, normal completion and the timer
            // can all reach it without freeing the shared gate twice; the lock keeps two threads
            // from both seeing it set.
            lock (lockObject)
            {
                if (isExecutionInCriticalSection)
                {
                    isExecutionInCriticalSection = false;
                    timer.Stop();
                    GenericSemaphoreObject.Instance.GenericSemaphoreSlim.Release();
                }
            }
        }

        internal async Task WaitAsync()
        {
            await GenericSemaphoreObject.Instance.GenericSemaphoreSlim.WaitAsync();
            lock (lockObject)
            {
                heldSince = DateTime.Now;
                timer.Start();
                isExecutionInCriticalSection = true;
            }
        }

        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The callback runs while the gate is still held, so no other command can start before
            // it returns. A tick raised before the current command took the gate belongs to the
            // command before it and is ignored.
            lock (lockObject)
            {
                if (e.SignalTime <= heldSince)
                    return;
                WrenchBluetoothConnector.Instance.ForceReadCallbackInvokeDuetoreadTimeOut();
                Release();
            }
        }
    }
}
