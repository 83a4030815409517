using System;
using System.Runtime.Serialization;

namespace LANDETRO.Common
{
    /// <summary>
    /// Base of the exceptions whose text is looked up by a localized id and that carry an event
    /// log id.
    /// </summary>
    [Serializable]
    public class LocalizedException : Exception
    {
        protected string strLocalizedID;
        protected int iEventID;

        public LocalizedException(string message)
            : base(message)
        {
        }

        protected LocalizedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            strLocalizedID = info.GetString("strLocalizedID");
            iEventID = info.GetInt32("iEventID");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("strLocalizedID", strLocalizedID);
            info.AddValue("iEventID", iEventID);
        }

        /// <summary>
        /// The event log id of the error.
        /// </summary>
        public int GetMessageEventLogID()
        {
            return iEventID;
        }
    }
}
