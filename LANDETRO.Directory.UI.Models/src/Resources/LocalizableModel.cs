/*
 * Fills a derived model's public properties with localized text while the object is built, before
 * the derived constructor body runs; a Logon instance, for example, reads the key Logon_Username.
 */
using LANDETRO.Directory.UI.Localization;

namespace LANDETRO.Directory.UI.Models.Resources
{
    public class LocalizableModel
    {
        /// <summary>
        /// These are fields, so the property loop leaves these defaults untouched.
        /// </summary>
        public string ProductName = "LANDETRO Directory";
        public string Loading = "Loading";

        public LocalizableModel()
        {
            try
            {
                var provider = new StringsProvider();
                provider.BeginInit();

                var model = GetType().Name;
                var modelProperties = GetType().GetProperties();

                foreach (var prop in modelProperties)
                {
                    var propValue = provider.GetString(string.Format("{0}_{1}", model, prop.Name));

                    // Any exception is swallowed, so properties not yet reached keep null.
                    prop.SetValue(this, propValue, null);
                }
            }
            catch { }
        }

        public static string Localize(string key)
        {
            var provider = new StringsProvider();
            provider.BeginInit();

            return provider.GetString(key);
        }
    }
}
