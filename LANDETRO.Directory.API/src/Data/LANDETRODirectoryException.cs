using System;
using System.Runtime.Serialization;
using LANDETRO.Common;

namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// A directory service failure, sent to clients as a fault detail; Message is the error's name.
    /// </summary>
    [Serializable]
    public class LANDETRODirectoryException : LocalizedException
    {
        public LANDETRODirectoryException(LANDETRODirectoryError error)
            : base(error.ToString())
        {
            strLocalizedID = "ERROR.DIRECTORY." + error.ToString();
            iEventID = (int)error;
        }

        public LANDETRODirectoryException(PasswordValidation validation)
            : base(validation.ToString())
        {
            strLocalizedID = "ERROR.DIRECTORY." + validation.ToString();
            iEventID = (int)LANDETRODirectoryError.FailedToResetPassword;
        }

        protected LANDETRODirectoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// The fault detail of an identity that the service refused.
    /// </summary>
    [DataContract(Namespace = "http://www.landetro.com")]
    public class GFIDSError
    {
        [DataMember]
        public LANDETRODirectoryError DirectoryError { get; set; }

        public GFIDSError(LANDETRODirectoryError error)
        {
            DirectoryError = error;
        }
    }
}
