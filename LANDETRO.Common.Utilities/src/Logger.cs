/*
 * Writes messages to System.Diagnostics.Trace under a category; Warn and Error put a prefix on the
 * format before the arguments are filled in.
 */
using System.Diagnostics;

namespace LANDETRO.Common.Utilities
{
    #region	========== Logger ==========

    /// <summary>
    /// Central logging utility based on tracing
    /// </summary>
    public static class Logger
    {
        private const string WARN_PREFIX = "warning";
        private const string ERROR_PREFIX = "error";

        public static void Info(string format, string cat, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), cat);
        }
        public static void Warn(string format, string cat, params object[] args)
        {
            // The prefix is joined first and args are applied afterwards, so Warn("x {0}", cat, 5)
            // writes "warning: x 5".
            Info(string.Format("{0}: {1}", WARN_PREFIX, format), cat, args);
        }

        public static void Error(string format, string cat, params object[] args)
        {
            Info(string.Format("{0}: {1}", ERROR_PREFIX, format), cat, args);
        }
    }

    #endregion	========== Logger ==========
}
