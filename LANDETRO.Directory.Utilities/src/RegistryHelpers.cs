/*
 * Reads the configured language code from a value under HKEY_LOCAL_MACHINE and caches it in a
 * static field for later calls.
 */
using System;
using Microsoft.Win32;

namespace LANDETRO.Directory.Utilities
{
    public class RegistryHelpers
    {
        static string currentLanguage = string.Empty;

        const string REGISTRYPATH = @"SOFTWARE\LANDETRO\Directory\Config";

        /**
        * Gets the language that the registry keys are set to
        * 
        * */
        public static string GetRegistryLanguage()
        {
            // The registry is read only while the cache is empty. When the key is missing, the
            // empty string is returned and the next call tries again.
            if (string.IsNullOrWhiteSpace(currentLanguage))
            {
                RegistryKey key = null;
                key = Registry.LocalMachine.OpenSubKey(REGISTRYPATH);

                if (key != null)
                {
                    currentLanguage = (string)key.GetValue("Language");
                    key.Close();
                    if (currentLanguage != null && (currentLanguage.Equals("en") || currentLanguage.Equals("de") || currentLanguage.Equals("it") || currentLanguage.Equals("es")))
                    {
                        return currentLanguage;
                    }
                    else
                    {
                        // Any value other than en, de, it or es, including a missing one, becomes
                        // en.
                        currentLanguage = "en";
                    }
                }
            }

            return currentLanguage;
        }
    }
}
