using System;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// Reprsents an identity that will time out after a time span since its creation.
    /// </summary>
    [Serializable]
    public class ExpirableIdentity
    {
        /// <summary>
        /// 30 minutes is 1,800,000 ms, well within int range.
        /// </summary>
        int timeToLiveMS = (int)TimeSpan.FromMinutes(30).TotalMilliseconds;
        DateTime createdDate;
        bool isExpired = false;

        /// <summary>
        /// Property that indicates if the current identity is expired or not (default 30 min time to live).
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // Once set, the flag latches: later reads skip the clock check, so an identity
                // never becomes unexpired.
                if (!isExpired)
                {
                    // Uses local time, so clock or daylight-saving changes shift the expiry point.
                    if (DateTime.Now > (createdDate.AddMilliseconds(timeToLiveMS)))
                    {
                        isExpired = true;
                    }
                    else
                    {
                        isExpired = false;
                    }
                }

                return isExpired;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ExpirableIdentity()
        {
            // Assign the created date to be used to determin expiration check.
            createdDate = DateTime.Now;
        }
    }
}
