/*
 * Builds the WCF authentication manager and authorization policies for a service from an integer
 * method mask. A mask with exactly one bit set gets a single manager, and any other value gets a
 * MultipleAuthenticationManager that picks among several managers per request. Authorization
 * policies are collected for every set method, with the built-in methods sharing one
 * AuthorizationPolicy.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Policy;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using LANDETRO.Common.WCF.AuthenticationManagers;
using System.Security.Principal;


namespace LANDETRO.Common.WCF
{
    public static class SecurityFactory
    {
        public static ServiceAuthenticationManager CreateAuthenticationManager(int authMethod, string appName)
        {
            ServiceAuthenticationManager authenticationManager = null;
            // A positive power of two has an integral base-2 log: 4 gives 2.0, while 6 gives about
            // 2.585. Zero gives negative infinity and negatives give NaN, and both fail the test,
            // so they go to the multiple path.
            if (Math.Log(authMethod, 2) % 1 == 0)
            {
                switch (authMethod)
                {
                    case (int)Base.AuthenticationMethod.Forms:
                        authenticationManager = new FormsADAuthenticationManager(appName);
                        break;
                    case (int)Base.AuthenticationMethod.LANDETROWindows:
                        authenticationManager = new WindowsAuthenticationManager(appName);
                        break;
                    case (int)Base.AuthenticationMethod.OTP:
                        throw new NotSupportedException("OTP authentication is not supported");
                    default:
                        Base.AuthenticationDetails details;
                        Base.AuthenticationMethods.Values.TryGetValue(authMethod, out details);
                        // A single bit that is missing from AuthenticationMethods leaves details
                        // null, and the method then returns null.
                        if (details != null)
                        {
                            var assembly = System.Reflection.Assembly.LoadFrom(details.AuthenticationAssemblyPath);
                            var type = assembly.GetType(details.AuthenticationAssemblyName);

                            authenticationManager = (ServiceAuthenticationManager)Activator.CreateInstance(type, new object[] { appName });
                        }
                        break;
                }
            }
            else
            {
                authenticationManager = new MultipleAuthenticationManager(authMethod, appName);
            }
            return authenticationManager;
        }

        public static IAuthorizationPolicy[] CreateAuthorizationPolicy(int authMethod)
        {
            var policies = new List<IAuthorizationPolicy>();
            foreach (var method in LANDETRO.Common.WCF.Base.AuthorizationMethods.Values)
            {
                if ((authMethod & method.Key) == method.Key)
                {
                    switch (method.Key)
                    {
                        case (int)Base.AuthorizationMethod.Forms:
                        case (int)Base.AuthorizationMethod.LANDETROWindows:
                            var policy = new AuthorizationPolicy();
                            // AuthorizationPolicy equality compares types only. When the mask
                            // holds both Forms and LANDETROWindows, the second case finds the
                            // first instance, and one policy is returned for both.
                            if (!policies.Contains(policy))
                                policies.Add(policy);
                            break;
                        case (int)Base.AuthorizationMethod.OTP:
                            throw new NotSupportedException("OTP authorization is not supported");
                        default:
                            // Custom policies are created through their parameterless constructor
                            // and are added without the duplicate check.
                            var assembly = System.Reflection.Assembly.LoadFrom(method.Value.AuthorizationAssemblyPath);
                            var type = assembly.GetType(method.Value.AuthorizationAssemblyName);
                            policies.Add((IAuthorizationPolicy)Activator.CreateInstance(type));
                            break;
                    }
                }
            }

            return policies.ToArray();
        }
    }
}
