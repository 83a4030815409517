/*
 * Wraps an ErrorType so that it can cross service boundaries through both data-contract and binary
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace LANDETRO.Common.WCF.Base
{
    [DataContract]
    [Serializable]
    public class Error : IError
    {
        ErrorType errorType;

        /// <summary>
        /// EmitDefaultValue false drops this member from the serialized contract when it holds the
        /// enum's default value.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ErrorType ErrorType
        {
            get
            {
                return errorType;
            }
            set
            {
                errorType = value;
            }
        }

        public Error(ErrorType errorType)
        {
            this.errorType = errorType;
        }

        /// <summary>
        /// Not a data member, so it is recomputed from the enum name on each side rather than being
        /// sent.
        /// </summary>
        public string FailureReason
        {
            get 
            { 
                return errorType.ToString(); 
            }
        }
    }
}
