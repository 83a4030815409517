/*
 * Two client-side behaviors stamp every outgoing request with an integer authentication-method
 * header. When AuthenticationMode is SendUserIdentity, they also attach the caller's identity.
 * Each instance serves as its own configuration element, endpoint behavior and inspector:
 * CreateBehavior returns the instance itself, ApplyClientBehavior adds it to the client runtime's
 * inspectors, and from then on BeforeSendRequest runs for each outgoing message. The Windows
 * variant prefers an identity object on the thread principal and falls back to the process account
 * name. The Forms variant sends a FormsIdentity taken from the thread principal.
 */
using System;
using System.Net.Security;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel;
using LANDETRO.Common.WCF.Base;
using System.Threading;
using System.Security.Principal;

namespace LANDETRO.Common.WCF.Base
{
    public class WindowsClientMessageInspector : CustomMessageInspector
    {
        /// <summary>
        /// Guest is the default, so unless configuration changes it, only the method header is
        /// sent.
        /// </summary>
        public WindowsClientMessageInspector()
        {
            // Have a default value.
            this.AuthenticationMode = Authentication.Guest;
        }

        #region BehaviorExtensionElement overrides
        /// <summary>
        /// Returning the runtime type keeps this correct for subclasses and matches CreateBehavior,
        /// which hands back this same instance.
        /// </summary>
        public override Type BehaviorType
        {
            get { return this.GetType(); }
        }

        /// <summary>
        /// The configuration element itself becomes the behavior, so properties set on it, such as
        /// AuthenticationMode, carry straight into message handling.
        /// </summary>
        protected override object CreateBehavior()
        {
            return this;
        }
        #endregion

        #region IClientMessageInspector

        /// <summary>
        /// The method header is added first on every call, in Guest mode as well, with the value
        /// from GetAuthenticationMethod.
        /// </summary>
        public override object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            // Add the agreed upon header that identifies the authentication method.
            request.Headers.Add(MessageHeader.CreateHeader("AuthMethod", "http://www.vendor.example", GetAuthenticationMethod()));

            if (AuthenticationMode == Authentication.SendUserIdentity)
            {
                //Add existing identity if it is valid.
                LANDETROWindowsIdentity landetroWinIdentity = Thread.CurrentPrincipal.Identity as LANDETROWindowsIdentity;

                // When the thread principal holds a LANDETROWindowsIdentity that passes this test,
                // the whole object is serialized into the header rather than just a name.
                if (landetroWinIdentity != null && (landetroWinIdentity.IsAuthenticated || landetroWinIdentity.IsExpired))
                {
                    request.Headers.Add(MessageHeader.CreateHeader("LANDETROWindowsIdentity", "http://www.vendor.example", landetroWinIdentity));
                }
                else
                {
                    // This is the fallback path, where only the process Windows account name is
                    // sent, as a plain string header.
                    WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();

                    if (currentIdentity != null && currentIdentity.IsAuthenticated)
                    {
                        request.Headers.Add(MessageHeader.CreateHeader("WindowsIdentity", "http://www.vendor.example", currentIdentity.Name));
                        request.Headers.FindHeader("WindowsIdentity", "http://www.vendor.example");
                    }
                    else
                    {
                        // With SendUserIdentity set and no authenticated Windows account
                        // available, the call throws on the client and the request is not sent.
                        throw new WCFException(WCFError.AuthenticatedWindowsIdentityExpected);
                    }
                }
            }

            // No correlation state is returned, since AfterReceiveReply does nothing with it.
            return null;
        }

        public override void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }

        public override int GetAuthenticationMethod()
        {
            return (int)AuthenticationMethod.LANDETROWindows;
        }
        #endregion

        #region IEndpointBehavior

        public override void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public override void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // This registration is what makes BeforeSendRequest run; without it the behavior is
            // attached but sees no messages.
            clientRuntime.MessageInspectors.Add(this);
        }

        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public override void Validate(ServiceEndpoint endpoint)
        {
        }
        #endregion
    }

    public class FormsClientMessageInspector : CustomMessageInspector
    {
        public FormsClientMessageInspector()
        {
            // Have a default value.
            this.AuthenticationMode = Authentication.Guest;
        }

        #region BehaviorExtensionElement overrides
        public override Type BehaviorType
        {
            get { return this.GetType(); }
        }

        protected override object CreateBehavior()
        {
            return this;
        }
        #endregion

        #region IClientMessageInspector

        /// <summary>
        /// Unlike the Windows variant, there is no fallback. A missing principal, a missing
        /// identity or a blank name throws, and an identity that is not a FormsIdentity is skipped
        /// silently, leaving only the method header.
        /// </summary>
        public override object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            request.Headers.Add(MessageHeader.CreateHeader("AuthMethod", "http://www.vendor.example", GetAuthenticationMethod()));

            if (AuthenticationMode == Authentication.SendUserIdentity)
            {
                // The checks run left to right, so each later access happens only after the
                // earlier value is known to be non-null.
                if (Thread.CurrentPrincipal == null || Thread.CurrentPrincipal.Identity == null || string.IsNullOrWhiteSpace(Thread.CurrentPrincipal.Identity.Name))
                {
                    throw new WCFException(WCFError.PrincipalIdentityNotSet);
                }

                IIdentity identity = Thread.CurrentPrincipal.Identity;

                // In case the request is not authenticated yet.
                if (identity is FormsIdentity)
                {
                    // The identity object is sent whether or not it is already authenticated.
                    request.Headers.Add(MessageHeader.CreateHeader("FormsIdentity", "http://www.vendor.example", identity as FormsIdentity));
                    request.Headers.FindHeader("FormsIdentity", "http://www.vendor.example");
                }
            }

            return null;
        }

        public override void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }


        #endregion

        #region IEndpointBehavior

        public override void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public override void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public override void Validate(ServiceEndpoint endpoint)
        {
        }
        #endregion

        /// <summary>
        /// This integer is also the key under which AuthenticationMethods lists the Forms method.
        /// </summary>
        public override int GetAuthenticationMethod()
        {
            return (int)AuthenticationMethod.Forms;
        }
    }
}
