/*
 * Maps a template URL to an existing directory under productPath/Templates. It falls back step by
 * step: first the exact language folder, then a Chinese script alias, then a fixed culture for the
 * language family, and last the folder with no language. Each candidate is checked with
 * Directory.Exists, and the first one found is returned. When none exists, a
 * TemplateResolverException with TemplateNotFound is thrown, and the name of its error value is
 * also its message.
 */
using System;
using System.Globalization;
using System.IO;

namespace LANDETRO.Common.Utilities.TemplateResolver
{
    public static class TemplateNameResolver
    {
        private static string LoggingCategory = "TemplateNameResolver";

        public static string ResolveTemplateName(string templateUrl, string productPath, string templateBaseUrl)
        {
            // Drops as many leading characters as templateBaseUrl has, without comparing them,
            // then trims separators. For example, base "/t" and URL "/t/fr-CA/Welcome" give
            // "fr-CA/Welcome".
            string resolvedname = templateUrl.Substring(templateBaseUrl.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Logger.Info("Creating notification[{0}]...", LoggingCategory, resolvedname);

            string templateDir = Path.Combine(productPath, "Templates");
            templateUrl = Path.Combine(templateDir, resolvedname);

            // First candidate is the exact relative path, such as Templates/fr-CA/Welcome.
            if (Directory.Exists(templateUrl))
            {
                return templateUrl;
            }

            int index = resolvedname.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            // A name with no separator has no language part, so once the exact check fails it goes
            // straight to the final throw.
            if (index >= 0)
            {
                string template = resolvedname.Substring(0, index);
                bool isChinese = false;
                Logger.Info("Matching {0}", LoggingCategory, template);
                resolvedname = resolvedname.Substring(index + 1);

                // Chinese script aliases map to zh-HK or zh-CN. Any other prefix is joined back
                // unchanged for the family step.
                switch (template.ToLower(CultureInfo.InvariantCulture))
                {
                    case "zh-cht":
                    case "zh-hant":
                        resolvedname = Path.Combine("zh-HK", resolvedname);
                        isChinese = true;
                        break;
                    case "zh-chs":
                    case "zh-hans":
                        resolvedname = Path.Combine("zh-CN", resolvedname);
                        isChinese = true;
                        break;
                    default:
                        resolvedname = Path.Combine(template, resolvedname);
                        isChinese = false;
                        break;
                }

                // Only the Chinese aliases get this extra check, because every other prefix was
                // already tried exactly above.
                if (isChinese && Directory.Exists(Path.Combine(templateDir, resolvedname)))
                {
                    templateUrl = Path.Combine(templateDir, resolvedname);
                    Logger.Info("Language variant template match: {0}", LoggingCategory, templateUrl);
                    return templateUrl;
                }

                index = resolvedname.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                // The part of the folder name before its first hyphen is the language, so "fr-CA"
                // gives "fr". "zh-HK" gives "zh", which has no case below and falls through to
                // English.
                template = resolvedname.Substring(0, index).Split(new char[] { '-' })[0];
                resolvedname = resolvedname.Substring(index + 1);

                Logger.Info("Matching {0}", LoggingCategory, template);
                // Only these ten prefixes map to a fixed culture; "fr" turns "Welcome" into
                // "fr-FR/Welcome". Any other prefix leaves just the bare name, and the next check
                // then looks it up with no language folder.
                switch (template.ToLower(CultureInfo.InvariantCulture))
                {
                    case "de":
                        resolvedname = Path.Combine("de-DE", resolvedname);
                        break;
                    case "fr":
                        resolvedname = Path.Combine("fr-FR", resolvedname);
                        break;
                    case "it":
                        resolvedname = Path.Combine("it-IT", resolvedname);
                        break;
                    case "es":
                        resolvedname = Path.Combine("es-ES", resolvedname);
                        break;
                    case "ru":
                        resolvedname = Path.Combine("ru-RU", resolvedname);
                        break;
                    case "cs":
                        resolvedname = Path.Combine("cs-CZ", resolvedname);
                        break;
                    case "nl":
                        resolvedname = Path.Combine("nl-NL", resolvedname);
                        break;
                    case "ko":
                        resolvedname = Path.Combine("ko-KR", resolvedname);
                        break;
                    case "he":
                        resolvedname = Path.Combine("he-IL", resolvedname);
                        break;
                    case "ar":
                        resolvedname = Path.Combine("ar-AE", resolvedname);
                        break;
                    default:
                        Logger.Info("Defaulting to English templates.", LoggingCategory);
                        break;
                }

                templateUrl = Path.Combine(templateDir, resolvedname);
                if (Directory.Exists(templateUrl))
                {
                    Logger.Info("Language family template match: {0}", LoggingCategory, templateUrl);
                    return templateUrl;
                }
                // Keeps only the text after the last separator, or the whole string when there is
                // none, so "fr-FR/Welcome" is retried as Templates/Welcome.
                resolvedname = resolvedname.Substring(resolvedname.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + 1);
                Logger.Info("Notification: creating notification in English [{0}]...", LoggingCategory, resolvedname);
                templateUrl = Path.Combine(templateDir, resolvedname);
                if (Directory.Exists(templateUrl))
                {
                    return templateUrl;
                }
                Logger.Error("(Retry in English) notification template[{0}] does not exist", LoggingCategory, templateUrl);
                throw new TemplateResolverException(TemplateResolverErrors.TemplateNotFound,
                    new System.Exception(string.Format(CultureInfo.InvariantCulture, "Template [{0}] was not found", templateUrl)));
            }

            // Reached only when the relative name had no separator and the exact directory was
            // missing.
            Logger.Error("Notification template[{0}] does not exist", LoggingCategory, templateUrl);
            throw new TemplateResolverException(TemplateResolverErrors.TemplateNotFound,
                new System.Exception(string.Format(CultureInfo.InvariantCulture, "Template [{0}] was not found", templateUrl)));
        }
    }

    /// <summary>
    /// Error raised by the resolver; ErrorType holds the category and the base message is that
    /// value's name.
    /// </summary>
    public class TemplateResolverException : System.Exception
    {
        public TemplateResolverErrors ErrorType { get; set; }

        /// <summary>
        /// With no error value given, Unknown is used for both ErrorType and the message.
        /// </summary>
        public TemplateResolverException()
            : base(TemplateResolverErrors.Unknown.ToString())
        {
            this.ErrorType = TemplateResolverErrors.Unknown;
        }

        /// <summary>
        /// The enum name becomes the message, so TemplateNotFound produces the message
        /// "TemplateNotFound".
        /// </summary>
        public TemplateResolverException(TemplateResolverErrors error)
            : base(error.ToString())
        {
            this.ErrorType = error;
        }

        public TemplateResolverException(System.Exception inner)
            : base(TemplateResolverErrors.Unknown.ToString(), inner)
        {
            this.ErrorType = TemplateResolverErrors.Unknown;
        }

        public TemplateResolverException(TemplateResolverErrors error, System.Exception inner)
            : base(error.ToString(), inner)
        {
            this.ErrorType = error;
        }
    }
}
