// Stand-in for Microsoft.SharePoint.Utilities of the host program: only the members this code
// calls. Setup paths lie under a hive folder named by the setting "SharePointHive" (appSettings or
// the environment), by default a folder in the temp directory.
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, RelativeToLocalizedLayoutsPage = 16, Static = 64, DoNotEndResponse = 128 }

    public static class SPUtility
    {
        static string s_hive;

        /// <summary>The root of the setup folders (the host's "hive").</summary>
        public static string HiveFolder
        {
            get
            {
                return s_hive ?? (s_hive = ConfigurationManager.AppSettings["SharePointHive"]
                    ?? Environment.GetEnvironmentVariable("SharePointHive")
                    ?? Path.Combine(Path.GetTempPath(), "SharePointHive"));
            }
            set { s_hive = value; }
        }

        public static string GetGenericSetupPath(string strSubdir)
        {
            return GetVersionedGenericSetupPath(strSubdir, 15);
        }

        public static string GetVersionedGenericSetupPath(string strSubdir, int version)
        {
            return Path.Combine(HiveFolder, version.ToString(), (strSubdir ?? string.Empty).Replace('\\', '/'));
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        /// <summary>Shows the error page with the message.</summary>
        public static void TransferToErrorPage(string message)
        {
            var response = HttpContext.Current.Response;
            response.Clear();
            response.StatusCode = 500;
            response.Write("<html><head><title>Error</title></head><body><h1>Error</h1><p>" + HttpUtility.HtmlEncode(message) + "</p></body></html>");
            response.End();
        }

        /// <summary>True when the posted form carries the digest the page's FormDigest control wrote.</summary>
        public static bool ValidateFormDigest()
        {
            var request = HttpContext.Current.Request;
            return request.HttpMethod == "POST" && request.Form[WebControls.FormDigest.FieldName] == WebControls.FormDigest.CurrentDigest;
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string EcmaScriptStringLiteralEncode(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value);
        }

        public static string NoEncode(string value)
        {
            return value;
        }

        public static string UrlKeyValueEncode(string value)
        {
            return HttpUtility.UrlEncode(value);
        }
    }

    public static class SPEncode
    {
        public static string NoEncode(string value)
        {
            return value;
        }

        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }
}
