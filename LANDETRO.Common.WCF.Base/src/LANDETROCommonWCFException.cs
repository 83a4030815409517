using System;
using LANDETRO.Common.WCF.Base;


namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// General purpose WCF Exception
    /// </summary>
    [Serializable]
    public class LANDETROCommonWCFException : LANDETRO.Common.LocalizedException
    {
        /// <summary>
        /// Builds the localized prefix
        /// </summary>
        protected string LocalizedPrefix
        {
            get
            {
                return "ERROR.GFIWCFERROR";
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="error">
        /// <see cref="ErrorType"/>instance.
        /// </param>
        public LANDETROCommonWCFException(ErrorType error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + "." + error.ToString();
            this.iEventID = (int)error;
        }

        /// <summary>
        /// Rebuilds the exception that a client receives as a fault's detail.
        /// </summary>
        protected LANDETROCommonWCFException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
