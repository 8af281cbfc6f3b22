/*
 * Names used as keys in the ApplicationSettings dictionary and given to each setting object as its
 * Name; the indexer looks settings up by these same strings. Each value equals its constant's
 * identifier. The values must stay distinct, because registering a second setting under an
 * existing name returns the first object.
 */
namespace ThumbnailServiceApplication.Settings
{
    public class SettingNames
    {
        public const string ThumbnailFormat = "ThumbnailFormat";
        public const string ThumbWidth = "ThumbWidth";
        public const string ThumbHeight = "ThumbHeight";
        public const string KeepAspectRatio = "KeepAspectRatio";
        public const string PagesString = "PagesString";
        public const string PDFExtensionsString = "PDFExtensionsString";
        public const string OOTextExtensionsString = "OOTextExtensionsString";
        public const string OOSpreadsheetExtensionsString = "OOSpreadsheetExtensionsString";
        public const string ImageExtensionsString = "ImageExtensionsString";
        public const string HtmlExtensionsString = "HtmlExtensionsString";
        public const string Rfc822ExtensionsString = "Rfc822ExtensionsString";
        public const string SimpleTextExtensionsString = "SimpleTextExtensionsString";
        public const string LicenseInfo = "LicenseInfo";
    }
}
