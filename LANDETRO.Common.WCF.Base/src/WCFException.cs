/*
 * Defines the framework's client and settings failures as an enum and an exception whose Message
 * is the value's name and whose Error property keeps the value itself, with or without an inner
 * exception.
 */
using System;

namespace LANDETRO.Common.WCF.Base
{
    public enum WCFError
    {
        PrincipalIdentityNotSet,
        AuthenticatedWindowsIdentityExpected,
        SettingsLoadFailed
    }

    /// <summary>
    /// Raised by the common WCF framework's client side and settings.
    /// </summary>
    [Serializable]
    public class WCFException : Exception
    {
        public WCFError Error { get; private set; }

        public WCFException(WCFError error)
            : base(error.ToString())
        {
            Error = error;
        }

        public WCFException(WCFError error, Exception inner)
            : base(error.ToString(), inner)
        {
            Error = error;
        }
    }
}
