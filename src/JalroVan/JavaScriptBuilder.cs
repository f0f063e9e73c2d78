/*
 * Builds JavaScript as C# strings for ASP.NET pages: short statements for postbacks, alerts, page
 * titles, closing a hosting dialog and opening windows, plus full client function definitions for
 * reading and setting a text box caret. Any text placed inside a JS string literal goes through
 * EncodeJsString first. Code passed to SetStartupScript, GetScriptInBodyForEvent or
 * GetScriptInBodyForUrl is inserted exactly as given.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using System.Web.UI;

namespace JalroVan
{
    public static class JavaScriptBuilder
    {

        public static void SetStartupScript(object thisClass, Page page, string scriptCode) 
        {
            // Each call gets a fresh GUID key because ASP.NET keeps only one startup script per
            // type and key pair, so a fixed key would drop every later script registered for the
            // same class; the script tags are written here because this overload does not add
            // them.
            page.ClientScript.RegisterStartupScript(thisClass.GetType(), "script" + Guid.NewGuid().ToString("N"),
                "<script type=text/javascript>" +
                 scriptCode +
                    "</script>");
        }

        public static string GetScriptInBodyForEvent(string scriptCode)
        {
            // Appending return true lets an inline event handler built from this code continue
            // with the browser's default action after the script runs.
            return scriptCode + " return true;";
        }

        public static string GetScriptInBodyForUrl(string scriptCode)
        {
            // Wraps the code in a block after the javascript: scheme so it can serve as an href;
            // for "f()" the result is "javascript:{f()}".
            return "javascript:{" + scriptCode + "}";
        }

        public static string CodeDoCloseDialog()
        {
            // This only works when the page runs inside a frame whose element exposes commitPopup;
            // at top level window.frameElement is null and the call fails in the browser.
            return "window.frameElement.commitPopup();";
        }

        public static string CodeDoPostBack()
        {
            return CodeDoPostBack("");
        }
        public static string CodeDoPostBack(string arg)
        {
            return "__doPostBack(\"__Page\", \"" + EncodeJsString(arg) + "\");";
        }

        public static string CodeDoShowMessage(string message)
        {
            return "alert('" + EncodeJsString(message) + "');";
        }

        public static string CodeSetTitleSharepointListDialog(string title)
        {
            return "document.title = \"" + EncodeJsString(title) + "\";";
        }

        public static string CodeDoOpenInNewWindow(string url, int width, int height)
        {
            // Because the window name 'mywindow' is fixed, later calls load into the same browser
            // window instead of opening another one; width and height go into the feature string
            // as plain integers.
            return "window.open('" + EncodeJsString(url) + "','mywindow','width=" + width + ",height=" + height + ",toolbar=yes,location=yes,directories=yes,status=yes,menubar=yes,scrollbars=yes,copyhistory=yes,resizable=yes');";
        }

        private static string EncodeJsString(string value)
        {
            if (value == null)
                return "";
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c < 0x20 || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string CodeSetRibbonEvents(string[] ribbonButtonIds)
        {
            // Emits code that checks every anchor on the page against every given id as a
            // substring of the anchor's id and replaces the onclick of each match with a postback
            // to __Page; when one anchor matches several ids, the last one wins. The ids are
            // encoded and quoted into a JS array, and a null array throws from Select.
            return
    "    var allLinks = document.getElementsByTagName(\"A\");" +
    "    var buttons = [" + Shared.ArrayToString(ribbonButtonIds.Select(it => "\"" + EncodeJsString(it) + "\"").ToArray(), ", ") + "];" +
    "    for (var i = 0; i < allLinks.length; i++)" +
    "    {" +
    "        var link = allLinks[i];" +
    "        for (var i2 = 0; i2 < buttons.length; i2++)" +
    "        {" +
    "            var buttonName = buttons[i2];" +
    "            if (link.id.indexOf(buttonName) != -1)" +
    "            {" +
    "                link.onclick =" +
    "                    new Function(\"__doPostBack(\\\"__Page\\\", \\\"" +
                        Shared.ConvertToClientControlEventArg("Ribbon", "\"+buttonName+\"", false.ToString()) +
    "\\\");return true;\");" +
    "            }" +
    "        }" +
    "    }";
        }        

        public static string FunctionGetCaretPosition()
        {
            // Returns source for a client function that focuses the box and returns the caret
            // offset. With the old IE selection API, it reads the bookmark's third character code,
            // moves the caret to 0, reads it again and uses the difference as the offset, then
            // restores the caret there. Otherwise it uses selectionStart, or 0 when neither API
            // exists.
            return @"function FunctionGetCaretPosition(parTextBoxId)
{
    var textBox = document.getElementById(parTextBoxId);
    textBox.focus();

    var ret = 0;

    /* Internet Explorer Caret Position (TextArea) */
    if (document.selection && document.selection.createRange)
    {
        var fncCharCodeAt2 =
        new Function(""return document.selection.createRange().getBookmark().charCodeAt(2);"");
        var fncSetCaretPosition =
        new Function(""parTextBoxId"", ""parPosition"",
                ""var textBox=document.getElementById(parTextBoxId); textBox.focus(); if (textBox.setSelectionRange){textBox.setSelectionRange(parPosition, parPosition); } else if (textBox.createTextRange) { var range = textBox.createTextRange(); range.collapse(true); range.moveEnd(\""character\"", parPosition); range.moveStart(\""character\"", parPosition); range.select(); } return true;"");

        var charCodeAt2 = document.selection.createRange().getBookmark().charCodeAt(2);
        fncSetCaretPosition(parTextBoxId, 0);
        var charCodePos0 = document.selection.createRange().getBookmark().charCodeAt(2);
        ret = charCodeAt2 - charCodePos0;
        fncSetCaretPosition(parTextBoxId, ret);
    }
    /* Firefox Caret Position (TextArea) */
    else
    {
        if (textBox.setSelectionRange)
            ret = textBox.selectionStart;
    }

    return ret;
}";
        }

        public static string FunctionSetCaretPosition()
        {
            // Returns source for a client function that focuses the box and collapses the
            // selection to parPosition. It uses setSelectionRange where present; otherwise it
            // collapses a TextRange to the start and moves both ends forward by that many
            // characters.
            return @"function FunctionSetCaretPosition(parTextBoxId, parPosition)
{
	var textBox=document.getElementById(parTextBoxId);
	textBox.focus(); 
	if (textBox.setSelectionRange)
	{
		textBox.setSelectionRange(parPosition, parPosition); 
	}
	else if (textBox.createTextRange) 
	{ 
		var range = textBox.createTextRange(); 
		range.collapse(true); 
		range.moveEnd(""character"", parPosition);
		range.moveStart(""character"", parPosition);
		range.select();
	} 
	return true;
}";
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
            return "";
        }

        public static string CodeDialogUrlParametersStaticVariablesGuid()
        {
            return "";
        }

    }
}
