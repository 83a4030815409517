/*
 * Holds a named system mutex for the object's lifetime, so code in separate processes using the
 * same name runs one at a time; Dispose releases it.
 */
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LANDETRO.Common.Utilities
{
    public class ProcessLock : IDisposable
    {
        const string CATEGORY = "ProcessLock";

        Mutex globalMutex;
        bool owned;

        public ProcessLock(string mutexName, TimeSpan timeToWait)
        {
            try
            {
                // Requesting initial ownership means a newly created mutex is held at once; owned
                // reports whether that happened.
                globalMutex = new Mutex(true, mutexName, out owned);

                if (!owned)
                {
                    // On timeout owned stays false and construction still succeeds, so Dispose
                    // then only closes the handle.
                    owned = globalMutex.WaitOne(timeToWait);
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without releasing the mutex; it is now ours.
                owned = true;
            }
            catch (Exception )
            {
                throw;
            }
        }


        #region IDisposable Members

        public void Dispose()
        {
            if (owned)
            {
                globalMutex.ReleaseMutex();
            }
            globalMutex?.Close();
            globalMutex = null;
        }

        #endregion
    }
}
