/*
 * Extends the expiring identity with an optional error, which is null when the parameterless
 * constructor is used.
 */
using System;

namespace LANDETRO.Common.WCF.Base
{
    [Serializable]
    public class BaseIdentity : ExpirableIdentity
    {
        IError error;
        public IError Error
        {
            get
            {
                return error;
            }
        }

        public BaseIdentity(IError error)
        {
            this.error = error;
        }

        public BaseIdentity()
        {
        }
    }
}
