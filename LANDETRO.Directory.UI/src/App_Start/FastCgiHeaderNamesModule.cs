using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;

namespace LANDETRO.Directory.UI
{
    /// <summary>
    /// Part of hosting under Mono's FastCGI server, which turns every '_' of a request header's name
    /// into '-' ("__RequestVerificationToken" arrives as "--Requestverificationtoken"): puts such
    /// headers back under their names with '_', so that the actions find the anti-forgery header.
    /// </summary>
    public class FastCgiHeaderNamesModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => Restore(((HttpApplication)sender).Request.Headers);
        }

        private static void Restore(NameValueCollection headers)
        {
            string[] mangled = headers.AllKeys.Where(name => name.StartsWith("-")).ToArray();
            if (mangled.Length == 0)
                return;
            PropertyInfo readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            readOnly.SetValue(headers, false, null);
            foreach (string name in mangled)
                headers[name.Replace('-', '_')] = headers[name];
            readOnly.SetValue(headers, true, null);
        }

        public void Dispose()
        {
        }
    }
}
