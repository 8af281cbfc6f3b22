/*
 * Static helpers that return JavaScript source as strings. Some wrap code: in a script element,
 * with a "return true" suffix for event attributes, or as a javascript: URL. Others build snippets
 * for postbacks, dialog closing, alerts, popup windows, ribbon button hooks and caret handling.
 * Arguments are concatenated into the generated text verbatim, and callers combine the pieces. For
 * example, SetStartupScript(this, page, CodeDoPostBack("x")) registers a script element that posts
 * back with "x".
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;

namespace My
{
    public static class JavaScriptBuilder
    {
        public static void SetStartupScript(object thisClass, Page page, string scriptCode)
        {
            // The key includes a new GUID on each call, so repeated calls register separate
            // scripts and never replace an earlier one.
            page.ClientScript.RegisterStartupScript(thisClass.GetType(), "script" + Guid.NewGuid().ToString("N"), GetScriptInBodyForPage(scriptCode));
        }

        public static string GetScriptInBodyForPage(string scriptCode)
        {
            return "<script type=text/javascript>" + scriptCode + "</script>";
        }

        public static string GetScriptForEvent(string scriptCode)
        {
            // For example, "f();" becomes "f(); return true;".
            return scriptCode + " return true;";
        }

        public static string GetScriptInBodyForUrl(string scriptCode)
        {
            // The code is placed in a block after "javascript:". For example, "f();" becomes
            // "javascript:{f();}".
            return "javascript:{" + scriptCode + "}";
        }

        public static string GetFunctionUniquePrefixInClass(object thisClass)
        {
            // For example, type My.Foo gives "My_Foo_".
            return thisClass.GetType().FullName.Replace(".", "_") + "_";
        }

        public static string CodeDoCloseDialog()
        {
            // Works only when the page is loaded inside a frame whose element has a commitPopup
            // function.
            return "window.frameElement.commitPopup();";
        }

        public static string CodeDoPostBack()
        {
            return CodeDoPostBack("");
        }

        public static string CodeDoPostBack(string arg)
        {
            // For example, "a" gives __doPostBack("__Page", "a");. The overload without an
            // argument passes "".
            return "__doPostBack(\"__Page\", \"" + arg + "\");";
        }

        public static string CodeDoShowMessage(string message)
        {
            return "alert('" + message + "');";
        }

        public static string CodeSetTitleSharepointListDialog(string title)
        {
            return "document.title = \"" + title + "\";";
        }

        public static string CodeDoOpenInNewWindow(string url, int width, int height)
        {
            // The fixed window name 'mywindow' makes repeated calls load into the same browser
            // window rather than opening new ones.
            return "window.open('" + url + "','mywindow','width=" + width + ",height=" + height + ",toolbar=yes,location=yes,directories=yes,status=yes," +
                   "menubar=yes,scrollbars=yes,copyhistory=yes,resizable=yes');";
        }

        public static string CodeSetRibbonEvents(string[] ribbonButtonIds)
        {
            // The script checks every A element. Any element whose id contains one of the given
            // IDs gets an onclick that posts back with an argument from
            // ConvertToClientControlEventArg("Ribbon", buttonName, "False"). The middle argument
            // is the fragment "+buttonName+", so the actual button name is joined in when the
            // generated Function runs. The pieces are concatenated without newlines.
            return
                @"    var allLinks = document.getElementsByTagName(""A"");" +
                @"    var buttons = [" + Shared.ArrayToString(ribbonButtonIds.Select(it => @"""" + it + @"""").ToArray(), ", ") + @"];" +
                @"    for (var i = 0; i < allLinks.length; i++)" +
                @"    {" +
                @"        var link = allLinks[i];" +
                @"        for (var i2 = 0; i2 < buttons.length; i2++)" +
                @"        {" +
                @"            var buttonName = buttons[i2];" +
                @"            if (link.id.indexOf(buttonName) != -1)" +
                @"            {" +
                @"                link.onclick =" +
                @"                    new Function(""__doPostBack(\""__Page\"", \""" + Shared.ConvertToClientControlEventArg("Ribbon", "\"+buttonName+\"", false.ToString()) + @"\"");return true;"");" +
                @"            }" +
                @"        }" +
                @"    }";
        }

        /// <summary>
        /// Returns the source of a JavaScript function that focuses the text box and returns its
        /// caret offset. Where document.selection exists, it reads the char code at index 2 of the
        /// selection bookmark, moves the caret to 0, reads it again, takes the difference and puts
        /// the caret back. For example, 107 and 100 give 7. Otherwise it returns selectionStart
        /// when setSelectionRange exists, and 0 when it does not.
        /// </summary>
        public static string FunctionGetCaretPosition()
        {
            var javaScriptBuilder = new StringBuilder();

            javaScriptBuilder.AppendLine(@"function FunctionGetCaretPosition(parTextBoxId)");
            javaScriptBuilder.AppendLine(@"{");
            javaScriptBuilder.AppendLine(@"    var textBox = document.getElementById(parTextBoxId);");
            javaScriptBuilder.AppendLine(@"    textBox.focus();");
            javaScriptBuilder.AppendLine(@"");
            javaScriptBuilder.AppendLine(@"    var ret = 0;");
            javaScriptBuilder.AppendLine(@"");
            javaScriptBuilder.AppendLine(@"    /* Internet Explorer Caret Position (TextArea) */");
            javaScriptBuilder.AppendLine(@"    if (document.selection && document.selection.createRange)");
            javaScriptBuilder.AppendLine(@"    {");
            javaScriptBuilder.AppendLine(@"        var fncCharCodeAt2 =");
            javaScriptBuilder.AppendLine(@"        new Function(""return document.selection.createRange().getBookmark().charCodeAt(2);"");");
            javaScriptBuilder.AppendLine(@"        var fncSetCaretPosition =");
            javaScriptBuilder.AppendLine
                (@"        new Function(""parTextBoxId"", ""parPosition"", ""var textBox=document.getElementById(parTextBoxId); textBox.focus(); if (textBox.setSelectionRange){textBox.setSelectionRange(parPosition, parPosition); } else if (textBox.createTextRange) { var range = textBox.createTextRange(); range.collapse(true); range.moveEnd(\""character\"", parPosition); range.moveStart(\""character\"", parPosition); range.select(); } return true;"");");
            javaScriptBuilder.AppendLine(@"");
            javaScriptBuilder.AppendLine(@"        var charCodeAt2 = document.selection.createRange().getBookmark().charCodeAt(2);");
            javaScriptBuilder.AppendLine(@"        fncSetCaretPosition(parTextBoxId, 0);");
            javaScriptBuilder.AppendLine(@"        var charCodePos0 = document.selection.createRange().getBookmark().charCodeAt(2);");
            javaScriptBuilder.AppendLine(@"        ret = charCodeAt2 - charCodePos0;");
            javaScriptBuilder.AppendLine(@"        fncSetCaretPosition(parTextBoxId, ret);");
            javaScriptBuilder.AppendLine(@"    }");
            javaScriptBuilder.AppendLine(@"    /* Firefox Caret Position (TextArea) */");
            javaScriptBuilder.AppendLine(@"    else");
            javaScriptBuilder.AppendLine(@"    {");
            javaScriptBuilder.AppendLine(@"        if (textBox.setSelectionRange)");
            javaScriptBuilder.AppendLine(@"            ret = textBox.selectionStart;");
            javaScriptBuilder.AppendLine(@"    }");
            javaScriptBuilder.AppendLine(@"");
            javaScriptBuilder.AppendLine(@"    return ret;");
            javaScriptBuilder.Append(@"}");
            return javaScriptBuilder.ToString();
        }

        /// <summary>
        /// Returns the source of a JavaScript function that places a collapsed caret at
        /// parPosition. It uses setSelectionRange where available. Otherwise it collapses a text
        /// range to the start, then moves its end and start by the same number of characters.
        /// </summary>
        public static string FunctionSetCaretPosition()
        {
            var javaScriptBuilder = new StringBuilder();

            javaScriptBuilder.AppendLine(@"function FunctionSetCaretPosition(parTextBoxId, parPosition)");
            javaScriptBuilder.AppendLine(@"{");
            javaScriptBuilder.AppendLine("\tvar textBox=document.getElementById(parTextBoxId);");
            javaScriptBuilder.AppendLine("\ttextBox.focus(); ");
            javaScriptBuilder.AppendLine("\tif (textBox.setSelectionRange)");
            javaScriptBuilder.AppendLine("\t{");
            javaScriptBuilder.AppendLine("\t\ttextBox.setSelectionRange(parPosition, parPosition); ");
            javaScriptBuilder.AppendLine("\t}");
            javaScriptBuilder.AppendLine("\telse if (textBox.createTextRange) ");
            javaScriptBuilder.AppendLine("\t{ ");
            javaScriptBuilder.AppendLine("\t\tvar range = textBox.createTextRange(); ");
            javaScriptBuilder.AppendLine("\t\trange.collapse(true); ");
            javaScriptBuilder.AppendLine("\t\trange.moveEnd(\"character\", parPosition);");
            javaScriptBuilder.AppendLine("\t\trange.moveStart(\"character\", parPosition);");
            javaScriptBuilder.AppendLine("\t\trange.select();");
            javaScriptBuilder.AppendLine("\t} ");
            javaScriptBuilder.AppendLine("\treturn true;");
            javaScriptBuilder.Append(@"}");
            return javaScriptBuilder.ToString();
        }

        public static string FunctionCopyToClipboard()
        {
            return null;
        }

        public static string FunctionSelectControlText()
        {
            return null;
        }

        public static string FunctionShowDialog()
        {
            return @"";
        }

        public static string FunctionPageLoad()
        {
            return @"";
        }

        public static string CodeDialogUrlParametersStaticVariablesGuid()
        {
            return "";
        }
    }
}
