using System.ServiceModel;
using System.Threading;
using LANDETRO.Common.WCF.Base;

namespace LANDETRO.Example
{
    [ServiceContract]
    public interface IWhoAmI
    {
        /// <summary>
        /// The identity the call runs under: its type, name and whether it is authenticated.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETROCommonWCFException))]
        string WhoAmI();
    }

    public class WhoAmIService : IWhoAmI
    {
        public string WhoAmI()
        {
            var identity = Thread.CurrentPrincipal.Identity;
            return string.Format("{0} [{1}] authenticated={2}", identity.GetType().Name, identity.Name, identity.IsAuthenticated);
        }
    }
}
