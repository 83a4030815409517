using System;
using System.ServiceModel.Channels;
using System.IdentityModel.Policy;
using System.Collections.ObjectModel;
using LANDETRO.Common.Utilities;
using System.Security.Principal;
using LANDETRO.Common.WCF.Base;
using LANDETRO.Common.Authentication;
using System.ServiceModel;

namespace LANDETRO.Common.WCF
{
    /// <summary>
    /// This Authentication Manager is used when *Forms Authentication* is the single method of authentication applied
    /// </summary>
    public class FormsADAuthenticationManager : ServiceAuthenticationManager
    {
        private ADFormsAuthentication adAuthentication;
        public GenericPrincipal SystemPrincipal { get; set; }
        private string Category = "FormsADAuthenticationManager";

        public override System.Collections.ObjectModel.ReadOnlyCollection<System.IdentityModel.Policy.IAuthorizationPolicy> Authenticate(System.Collections.ObjectModel.ReadOnlyCollection<System.IdentityModel.Policy.IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
        {
            var idx = message.Headers.FindHeader("FormsIdentity", "http://www.vendor.example");
            if (idx >= 0)
            {
                var formsIdentity = message.Headers.GetHeader<LANDETRO.Common.WCF.Base.FormsIdentity>(idx);
                Logger.Info("Use Forms Authentication: {0}", Category, formsIdentity.Name);
                try
                {
                    if (!formsIdentity.IsAuthenticated && formsIdentity.IsExpired)
                    {
                        message.Properties["Principal"] = new LANDETROPrincipal(formsIdentity);
                    }
                    else
                    {
                        //The authentication is done here and the complete object : landetroIdentity which contains the account name and password is the
                        //one that is stored in the context.
                        //We could simply store the identity with an additional property that says it is authenticated and do this check to make sure
                        //we dont authenticate everytime but then we are storing a password object in the context for every authenticated request
                        BaseIdentity landetroIdentity;
                        try
                        {
                            landetroIdentity = new FormsIdentity(formsIdentity.Name, formsIdentity.Password, this.adAuthentication);
                        }
                        catch (Exception)
                        {
                            landetroIdentity = new FormsIdentity(formsIdentity.Name, formsIdentity.Password, new Error(ErrorType.AccountNameIncorrect));
                        }
                        IPrincipal landetroPrincipal = new LANDETROPrincipal((IIdentity)landetroIdentity);
                        message.Properties["Principal"] = landetroPrincipal;
                    }
                }
                catch (Exception ex) 
                {
                    Logger.Error("Authentication failed with [{0}]", Category, ex.ToString());
                }
            }
            else
            {
                Logger.Info("Use System Principal", Category);
                message.Properties["Principal"] = this.SystemPrincipal;
            }
            return authPolicy;
        }

        public FormsADAuthenticationManager(string appName)
        {
            adAuthentication = new ADFormsAuthentication();
            var wIdentity = WindowsIdentity.GetCurrent();
            SystemPrincipal = new GenericPrincipal(wIdentity, new string[] { appName, "Guest" });
        }
    }
}
