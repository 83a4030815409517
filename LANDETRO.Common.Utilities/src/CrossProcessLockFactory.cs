/*
 * Returns a ProcessLock as IDisposable, waiting two minutes for the named mutex unless a timeout
 * is given; disposing the result releases the lock.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LANDETRO.Common.Utilities
{
    public class CrossProcessLockFactory
    {
        static int DefaultTimeoutInMinutes = 2;

        public static IDisposable CreateCrossProcessLock(string mutexName)
        {
            return new ProcessLock(mutexName, TimeSpan.FromMinutes(DefaultTimeoutInMinutes));
        }

        public static IDisposable CreateCrossProcessLock(TimeSpan timespan, string mutexName)
        {
            return new ProcessLock(mutexName, timespan);
        }
    }
}
