/*
 * Loads a localized string by id, fills in format arguments if any are given, and encodes the
 * result for HTML or a script string literal as requested. Lookup goes through HttpContext's
 * global resources, so it needs the web application's resource files. Braces left in the result
 * are escaped to match the chosen encoding.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Web;

using Microsoft.SharePoint.Utilities;

namespace ThumbnailServiceCommon.Settings
{
    internal class StringHelper
    {
        internal static string GetString(string id)
        {
            return GetString(id, EncodingType.NoEncoding);
        }

        internal static string GetString(string id, params object[] args)
        {
            return GetString(id, EncodingType.NoEncoding, args);
        }

        internal static string GetString(string id, EncodingType encodingType, params object[] args)
        {
            if (string.IsNullOrEmpty(id))
            {
                // Thrown before the try block, so this error is not wrapped like the others.
                throw new ArgumentException("id is null or empty");
            }

            try
            {
                string source = GetLocalizedString(id);

                // A null or empty lookup result is returned as is, skipping formatting and
                // encoding.
                if (String.IsNullOrEmpty(source))
                    return source;

                if (args != null && args.Length > 0)
                {
                    // Formats with the current UI culture; a stray brace in the resource text
                    // makes this throw FormatException, which is wrapped below.
                    source = String.Format(System.Globalization.CultureInfo.CurrentUICulture, source, args);
                }

                // NoEncoding and HtmlEncodingAllowSimpleTextFormatting skip encoding here, though
                // the latter still gets the brace replacement.
                switch (encodingType)
                {
                    case EncodingType.HtmlEncoding:
                        source = SPHttpUtility.HtmlEncode(source);
                        break;

                    case EncodingType.EcmaScriptStringLiteralEncoding:
                        source = SPHttpUtility.EcmaScriptStringLiteralEncode(source);
                        break;
                }

                // Braces remaining after formatting are escaped, e.g. "{x}" under HTML encoding
                // becomes "&#123;x&#125;".
                return ReplaceFormattingBraces(source, encodingType);
            }
            catch (Exception ex)
            {
                // Every failure inside the try, lookup or formatting, is rethrown with the id, the
                // current UI culture name and the original exception.
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to load or format string Id {0} for culture {1}: {2}", id, System.Globalization.CultureInfo.CurrentUICulture.Name, ex), ex);
            }

        }

        internal static string ReplaceFormattingBraces(string src, EncodingType encodingType)
        {
            if (string.IsNullOrEmpty(src))
            {
                return src;
            }

            if (encodingType == EncodingType.HtmlEncoding || encodingType == EncodingType.HtmlEncodingAllowSimpleTextFormatting)
            {
                // Runs after HtmlEncode, since encoding afterwards would turn the "&" of these
                // entities into "&amp;".
                return src.Replace("{", "&#123;").Replace("}", "&#125;");
            }

            if (encodingType == EncodingType.EcmaScriptStringLiteralEncoding)
            {
                // These are the script unicode escapes for the two brace characters.
                return src.Replace("{", "\\u007b").Replace("}", "\\u007d");
            }

            return src;
        }

        internal enum EncodingType
        {
            NoEncoding,
            HtmlEncoding,
            ///<summary>
            /// The method %SPHttpUtitlity%.HtmlEncode should not be combined with this additional replace operation,
            /// since it transforms line breaks into &lt; br /&gt; html tags
            ///</summary>
            HtmlEncodingAllowSimpleTextFormatting,
            EcmaScriptStringLiteralEncoding
        }
        private static readonly ResourceManager s_resourceManager;

        static StringHelper()
        {
            Assembly thisAssembly = typeof(StringHelper).Assembly;

            s_resourceManager = new ResourceManager(String.Format("{0}.Settings.SettingsUI", thisAssembly.GetName().Name), thisAssembly);
        }
        internal static string GetLocalizedString(string source)
        {
            // Reads the id from the global resource class named here; the result is cast to
            // string.
            return (string)HttpContext.GetGlobalResourceObject("HarepointThumbnailServiceResources", source);
        }

    }
}
