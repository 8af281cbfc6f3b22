// Stand-in for Microsoft.SharePoint.Utilities of the host program: only the members this code calls.
using System;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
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
    }
}
