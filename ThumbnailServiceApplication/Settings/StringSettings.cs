/*
 * Text-valued settings. StringSetting stores input unchanged and checks it against the field's
 * StringValidationAttribute, if there is one. PagesSetting turns empty text or "all" in any casing
 * into "ALL", and judges validity only by whether PagesCollection.Parse accepts the string.
 */
using System;

namespace ThumbnailServiceApplication.Settings
{
    using global::ThumbnailServiceApplication.Licensing;

    public class StringSetting : GenericSetting<string>
    {
        protected override string ParseValue(string value)
        {
            return value;
        }

        protected override bool ValidateValue(string value)
        {
            StringValidationAttribute attrib;
            TryGetAttribute(out attrib);
            if (attrib == null)
            {
                return true;
            }
            // Null and empty text skip the regex: they are valid unless NotNullOrEmpty is set.
            if (string.IsNullOrEmpty(value))
            {
                return !attrib.NotNullOrEmpty;
            }

            if (! string.IsNullOrEmpty(attrib.Regex))
            {
                // The regex is rebuilt on every validation call. IgnoreCase makes "*.PDF" and
                // "*.pdf" match alike, and IgnorePatternWhitespace drops literal spaces in the
                // pattern outside character classes.
                var regex =
                    new System.Text.RegularExpressions.Regex(
                        attrib.Regex,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        | System.Text.RegularExpressions.RegexOptions.Singleline
                        | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);
                if (! regex.IsMatch(value))
                    return false;
            }
            return true;
        }
    }

    public class PagesSetting : StringSetting
    {
        protected override string ParseValue(string value)
        {
            if (!string.IsNullOrEmpty(value) && !value.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                return value;
            return "ALL";
        }

        protected override bool ValidateValue(string value)
        {
            // Only FormatException counts as invalid; any other exception from Parse propagates to
            // the caller.
            try
            {
                ThumbnailServiceCommon.PagesCollection.Parse(value);
            }
            catch (FormatException)
            {
                return false;
            }
            return true;
        }
    }
}
