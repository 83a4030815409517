/*
 * Forwards the directory service's tracing to the common Logger: Debug goes to Info, DebugWarning
 * to Warn and DebugError to Error, with format, category and arguments passed on unchanged.
 */
using LANDETRO.Common.Utilities;

namespace LANDETRO.Directory.Base
{
    /// <summary>
    /// Tracing of the directory service, through the common Logger.
    /// </summary>
    public static class Diagnostic
    {
        public static void Debug(string format, string category, params object[] args)
        {
            Logger.Info(format, category, args);
        }

        public static void DebugWarning(string format, string category, params object[] args)
        {
            Logger.Warn(format, category, args);
        }

        public static void DebugError(string format, string category, params object[] args)
        {
            Logger.Error(format, category, args);
        }
    }
}
