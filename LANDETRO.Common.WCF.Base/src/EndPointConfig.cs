/*
 * Pairs an endpoint address with the protocol used to reach it.
 */
using System.ServiceModel;

namespace LANDETRO.Common.WCF.Base
{
    internal class EndPointConfig
    {
        public EndpointAddress EndPoint { get; set; }
        public WCFProtocol Protocol { get; set; }
    }
}
