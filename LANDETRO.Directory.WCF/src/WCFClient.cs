/*
 * Opens a typed channel to the directory service for contract T. It reads WCFClientSettings.xml
 * and takes the first endpoint whose ContractName equals T's short or full name. It builds a
 * security-less NetTcp binding with large quotas and the configured send timeout, adds
 * IdentityHeaderBehavior and creates the channel. Dispose closes the channel, then the factory.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using LANDETRO.Common.WCF.Base;
using LANDETRO.Directory.WCF.Client;

namespace LANDETRO.Directory.WCF
{
    /// <summary>
    /// A channel to the directory service's contract T, at the endpoint that
    /// WCFEnvironment.ClientSettingsPath/WCFClientSettings.xml gives it.
    /// </summary>
    public class WCFClient<T> : IDisposable
    {
        const string SettingsFileName = "WCFClientSettings.xml";

        readonly ChannelFactory<T> factory;

        public T Client { get; private set; }

        public WCFClient(AuthenticationType authenticationType)
        {
            // With ClientSettingsPath null, the file is looked up by name alone, relative to the
            // current folder.
            WCFClientSettings settings = WCFClientSettings.Read(Path.Combine(WCFEnvironment.ClientSettingsPath ?? string.Empty, SettingsFileName));
            // For a contract type IFoo in namespace Ns, an entry named "IFoo" or "Ns.IFoo"
            // matches.
            WCFServiceEndPoint endPoint = settings.WCFServices.FirstOrDefault(s => s.ContractName == typeof(T).Name || s.ContractName == typeof(T).FullName);
            if (endPoint == null)
                throw new InvalidOperationException(string.Format("No endpoint for [{0}] in {1}", typeof(T).FullName, SettingsFileName));

            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // An OperationTimeoutMinutes of 5 gives each call five minutes to send.
            binding.SendTimeout = TimeSpan.FromMinutes(settings.OperationTimeoutMinutes);

            factory = new ChannelFactory<T>(binding, new EndpointAddress(endPoint.EndPoint));
            // The behavior must be added before CreateChannel so the new channel carries the
            // identity inspector.
            factory.Endpoint.Behaviors.Add(new IdentityHeaderBehavior(authenticationType));
            Client = factory.CreateChannel();
        }

        public void Dispose()
        {
            ICommunicationObject channel = Client as ICommunicationObject;
            Close(channel);
            Close(factory);
        }

        static void Close(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
                return;
            try
            {
                // A faulted object cannot be closed, only aborted.
                if (communicationObject.State == CommunicationState.Faulted)
                    communicationObject.Abort();
                else
                    communicationObject.Close();
            }
            catch (Exception)
            {
                // If Close throws, for example on a timeout, Abort still releases the object.
                communicationObject.Abort();
            }
        }
    }
}
