/*
 * Exercises the common libraries end to end and prints one aligned line per result. It covers
 * directory provisioning through ADHelper, Forms and Windows authentication against a WCF service
 * hosted in this process, RC4 and gzip round trips, template resolution, settings serialization,
 * and a named cross-process lock. Main runs these sections in a fixed order, except when it is
 * started as "--lock name". That is how OtherProcess relaunches this same assembly under mono to
 * contend for the lock. Host and Call form a pair: the host installs the factory's authentication
 * manager and policies, the client attaches a message inspector, and WhoAmIService reports the
 * identity the call ran under.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using LANDETRO.Common.Utilities;
using LANDETRO.Common.Utilities.Cryptography.RC4;
using LANDETRO.Common.Utilities.TemplateResolver;
using LANDETRO.Common.WCF;
using LANDETRO.Common.WCF.Base;

namespace LANDETRO.Example
{
    /// <summary>
    /// Runs the common libraries' jobs that no program of the product calls, printing each result.
    /// </summary>
    public class Program
    {
        const string Root = "LDAP://localhost:389";
        const string Password = "Passw0rd!1";
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        static int Main(string[] args)
        {
            // Exactly two arguments starting with "--lock" switch the program into the child role
            // that OtherProcess launches. In that role it only takes the lock and reports the
            // wait, and none of the other sections run.
            if (args.Length == 2 && args[0] == "--lock")
                return TakeLock(args[1]);

            Provision();
            AuthenticateOverWCF();
            Cryptography();
            Templates();
            SerializeAndLock();
            return 0;
        }

        static void Print(string job, object result)
        {
            // The label plus its colon is left-aligned in a 34-character column, so every
            // section's results start in the same column.
            Console.WriteLine("{0,-34} {1}", job + ":", result);
        }

        static void Provision()
        {
            Console.WriteLine("== ADHelper on the directory ({0})", Environment.GetEnvironmentVariable("LANDETRO_DIRECTORY_FILE") ?? "directory.xml beside the example");
            // The naming context is read through the bare server root. The partition and the unit
            // built on it are then addressed relative to that context.
            string namingContext = new ADHelper(Root).GetDefaultNamingContext();
            Print("GetDefaultNamingContext", namingContext);
            string partition = "CN=LANDETRODirectory," + namingContext;
            ADHelper helper = new ADHelper(Root + "/" + partition);
            Print("CreateObject OU=Example", helper.CreateObject("Example", "example unit", "organizationalUnit", null));
            string unit = "OU=Example," + partition;
            Print("CreateObject CN=ExampleGroup", helper.CreateObject("ExampleGroup", "example group", Root + "/" + unit, "group", "Example group"));
            bool existed;
            // The out flag appends " (existed)" when the account was already there, so a rerun
            // still prints a result instead of failing silently.
            Print("AddUser exampleuser (must change)", helper.AddUser("exampleuser", "exampleuser@landetro.local", Password, Root + "/" + unit, true, out existed) + (existed ? " (existed)" : string.Empty));
            string group = Root + "/CN=ExampleGroup," + unit, user = "CN=exampleuser," + unit;
            // Membership is printed before and after AddMemberToGroup, so the output shows the
            // change the call made.
            Print("IsGroupMember before", helper.IsGroupMember(group, user));
            Print("AddMemberToGroup", helper.AddMemberToGroup(group, user));
            Print("IsGroupMember after", helper.IsGroupMember(group, user));
            Print("GetObjectGuid exampleuser", helper.GetObjectGuid(Root + "/" + user));
            Print("DeleteObject OU=Example", helper.DeleteObject(Root + "/" + unit));
            // The user lived under the deleted unit, so this lookup is expected to throw
            // DirectoryServicesCOMException, whose message is printed. If no exception is thrown,
            // nothing is printed, and any other exception type propagates out of Provision.
            try
            {
                helper.GetObjectGuid(Root + "/" + user);
            }
            catch (DirectoryServicesCOMException ex)
            {
                Print("GetObjectGuid after delete", ex.Message);
            }
        }

        static void AuthenticateOverWCF()
        {
            WCFSettings settings = WCFSettings.Read(Path.Combine(Folder, "Example.WCF.xml"));
            Console.WriteLine("== WCF service of {0}", settings.AppName);
            bool existed;
            // Creates the account that the Forms calls below sign in as. The existed flag is
            // ignored, so an account left over from an earlier run is simply reused.
            new ADHelper(Root).AddUser("examplewcf", "examplewcf@landetro.local", Password, Root + "/CN=LANDETROUsers,CN=LANDETRODirectory," + new ADHelper(Root).GetDefaultNamingContext(), out existed);

            // Entries 0 and 1 of the settings' WCFServices list give the two listening addresses,
            // so the settings file needs at least two services.
            Uri forms = Address(settings, 0), multiple = Address(settings, 1);
            ServiceHost formsHost = Host((int)AuthenticationMethod.Forms, settings.AppName, forms);
            // The two authentication flags are combined with a bitwise OR and passed as one int,
            // so this host accepts either Forms or Windows identities.
            ServiceHost multipleHost = Host((int)(AuthenticationMethod.Forms | AuthenticationMethod.LANDETROWindows), settings.AppName, multiple);
            try
            {
                // Each Call below runs with this principal on the current thread. Swapping it
                // before a call changes which credentials that call carries.
                Thread.CurrentPrincipal = new LANDETROPrincipal(new FormsIdentity("examplewcf", Password));
                Print("Forms, right password", Call(forms, new FormsClientMessageInspector { AuthenticationMode = Authentication.SendUserIdentity }));
                Print("Forms 1|2, right password", Call(multiple, new FormsClientMessageInspector { AuthenticationMode = Authentication.SendUserIdentity }));
                // An inspector with its default AuthenticationMode sends no identity, which shows
                // how the service responds to an anonymous call.
                Print("Forms, no identity sent", Call(forms, new FormsClientMessageInspector()));
                Thread.CurrentPrincipal = new LANDETROPrincipal(new FormsIdentity("examplewcf", "wrong"));
                Print("Forms, wrong password", Call(forms, new FormsClientMessageInspector { AuthenticationMode = Authentication.SendUserIdentity }));
                Print("Windows 1|2, this account", Call(multiple, new WindowsClientMessageInspector { AuthenticationMode = Authentication.SendUserIdentity }) +
                    " (ResolveUser takes DOMAIN\\name accounts; this machine has no domain accounts)");
            }
            finally
            {
                formsHost.Close();
                multipleHost.Close();
            }
        }

        static Uri Address(WCFSettings settings, int service)
        {
            return new Uri(settings.WCFServices[service].URI);
        }

        /// <summary>
        /// Hosts WhoAmIService as the common framework's callers host a service: with the factory's
        /// authentication manager and authorization policies for the method.
        /// </summary>
        public static ServiceHost Host(int authMethod, string appName, Uri address)
        {
            ServiceHost host = new ServiceHost(typeof(WhoAmIService), address);
            // The empty relative address places the endpoint exactly at the base address passed to
            // ServiceHost. The binding must match the client's NetTcpBinding in Call for the two
            // sides to connect.
            host.AddServiceEndpoint(typeof(IWhoAmI), new NetTcpBinding(SecurityMode.None), string.Empty);
            // The behavior must be added to the description before Open, because WCF builds the
            // runtime from the description when the host opens.
            host.Description.Behaviors.Add(new ServiceAuthenticationBehavior(SecurityFactory.CreateAuthenticationManager(authMethod, appName), SecurityFactory.CreateAuthorizationPolicy(authMethod)));
            host.Open();
            return host;
        }

        /// <summary>
        /// Calls the service with the inspector on the channel; a refusal gives its fault's reason.
        /// </summary>
        public static string Call(Uri address, CustomMessageInspector inspector)
        {
            using (ChannelFactory<IWhoAmI> factory = new ChannelFactory<IWhoAmI>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address)))
            {
                // The inspector is added before CreateChannel, because endpoint behaviors are
                // applied when the factory opens for the first channel.
                factory.Endpoint.Behaviors.Add(inspector);
                IWhoAmI channel = factory.CreateChannel();
                // Only the declared fault is turned into a "refused" string; any other
                // communication error propagates. The channel is aborted rather than closed, so a
                // faulted channel cannot throw again while cleaning up.
                try
                {
                    return channel.WhoAmI();
                }
                catch (FaultException<LANDETROCommonWCFException> fault)
                {
                    return "refused: FaultException<LANDETROCommonWCFException> " + fault.Reason;
                }
                finally
                {
                    ((ICommunicationObject)channel).Abort();
                }
            }
        }

        static void Cryptography()
        {
            Console.WriteLine("== RC4 and gzip");
            byte[] cipher = new RC4Engine("example key").EncryptAsUtf8("a secret text");
            // BitConverter.ToString prints the cipher bytes as dash-separated hex pairs.
            Print("RC4Engine encrypt", BitConverter.ToString(cipher));
            Print("RC4Engine decrypt", Encoding.UTF8.GetString(new RC4Engine("example key").DecryptFromUtf8(cipher)));

            MemoryStream packed = new MemoryStream();
            byte[] text = Encoding.UTF8.GetBytes("gzip data, inflated as it is written");
            // The true argument keeps packed open after the gzip stream is disposed. Disposing the
            // gzip stream writes its final block and trailer, so packed holds the complete
            // compressed data when it is read afterwards.
            using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress, true))
                gzip.Write(text, 0, text.Length);
            MemoryStream output = new MemoryStream();
            using (InflaterOutputStream inflater = new InflaterOutputStream(output, true))
                inflater.Write(packed.ToArray(), 0, (int)packed.Length);
            // The label shows the compressed size, and the value shows the inflated text decoded
            // back from UTF-8.
            Print("InflaterOutputStream " + packed.Length + " bytes", Encoding.UTF8.GetString(output.ToArray()));
        }

        static void Templates()
        {
            Console.WriteLine("== Templates in {0}", Path.Combine(Folder, "Templates"));
            foreach (string language in new[] { "de-AT", "zh-CHT", "fr-FR" })
            {
                // Each language tag is resolved separately, so the output shows which template
                // folder each one ended up in. The resolved value is used as a folder that must
                // contain body.txt.
                string template = TemplateNameResolver.ResolveTemplateName("mail/" + language + "/Welcome", Folder, "mail");
                string body = TemplateValuesResolver.ResolveTemplateValues(File.ReadAllText(Path.Combine(template, "body.txt")).Trim(), new Dictionary<string, string> { { "user", "Ann" } });
                // Only the part of the resolved path after Folder is printed, which assumes the
                // resolver returned a path under Folder.
                Print("Welcome in " + language, body + " (" + template.Substring(Folder.Length) + ")");
            }
            XmlDocument data = new XmlDocument();
            data.LoadXml("<user><name>Ann</name><groups>3</groups></user>");
            // With the data above, the text-output stylesheet selects user/name and user/groups,
            // so the printed value is "Ann is in 3 groups".
            Print("TemplateValuesResolver XSLT", TemplateValuesResolver.ResolveTemplateValues(data,
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='text'/>" +
                "<xsl:template match='/'><xsl:value-of select='user/name'/> is in <xsl:value-of select='user/groups'/> groups</xsl:template></xsl:stylesheet>"));
        }

        static void SerializeAndLock()
        {
            Console.WriteLine("== Serializer and cross-process lock");
            string file = Path.Combine(Path.GetTempPath(), "landetro-example-settings.xml");
            // The saved timeout of 7 should come back from LoadFile, so the second line printing
            // OperationTimeoutMinutes=7 shows a lossless round trip.
            Print("Serializer.SaveFile", Serializer.SaveFile(file, new WCFClientSettings { AuthenticationType = AuthenticationMethod.Forms, OperationTimeoutMinutes = 7 }));
            Print("Serializer.LoadFile", "OperationTimeoutMinutes=" + Serializer.LoadFile<WCFClientSettings>(file).OperationTimeoutMinutes);

            string name = "LANDETRO.Example.Lock";
            // The child process is started twice: once while this using block holds the lock, and
            // once after disposal has released it. Comparing the two reported wait times shows
            // whether the lock is honoured across processes.
            using (CrossProcessLockFactory.CreateCrossProcessLock(name))
            {
                Print("Lock taken by this process", Process.GetCurrentProcess().Id);
                Print("Other process, lock held here", OtherProcess(name));
            }
            Print("Other process, lock released", OtherProcess(name));
            Console.WriteLine("(under Mono a named mutex is local to its process, so the other process does not wait for it)");
        }

        static string OtherProcess(string name)
        {
            // UseShellExecute must be false for RedirectStandardOutput to work. The assembly path
            // is quoted so that a path containing spaces stays one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --lock " + name) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // All output is read before WaitForExit, so a child that fills the pipe cannot
                // block while this process waits for it to exit.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The other process: takes the lock, waiting at most 2 seconds, and says how long it took.
        /// </summary>
        static int TakeLock(string name)
        {
            // The stopwatch starts before the lock is requested, so the printed milliseconds
            // include any time spent waiting for the parent to release it.
            Stopwatch watch = Stopwatch.StartNew();
            using (CrossProcessLockFactory.CreateCrossProcessLock(TimeSpan.FromSeconds(2), name))
                Console.WriteLine("process {0} took the lock after {1} ms", Process.GetCurrentProcess().Id, watch.ElapsedMilliseconds);
            return 0;
        }
    }
}
