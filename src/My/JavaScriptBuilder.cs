/*
 * Builds client-side JavaScript as strings for pages: it registers startup blocks and wraps code
 * for event attributes and javascript: URLs. It also produces snippets for postbacks, dialogs,
 * alerts, titles and popups, hooks ribbon links, and generates caret helpers. Arguments are joined
 * into the script text verbatim, so callers must pass text that is already valid inside the quotes
 * it lands in. Most builders return fragments that are meant to be passed to SetStartupScript or
 * placed into markup by the caller.
 */
using System;
using System.Linq;
using System.Web.UI;

namespace My
{
    public static class JavaScriptBuilder
    {
        /// <summary>
        /// A new GUID key is generated on each call, so registrations never collide and repeated
        /// calls each add their own block.
        /// </summary>
        public static void SetStartupScript(
            object thisClass,
            Page page,
            string scriptCode)
        {
            page.ClientScript.RegisterStartupScript(
                thisClass.GetType(),
                "script" + Guid.NewGuid().ToString("N"),
                "<script type=text/javascript>" +
                scriptCode +
                "</" +
                "script>");
        }

        /// <summary>
        /// For onclick-style attributes, e.g. "alert('x');" becomes "alert('x'); return true;".
        /// </summary>
        public static string GetScriptInBodyForEvent(string scriptCode)
        {
            return scriptCode + " return true;";
        }

        public static string GetScriptInBodyForUrl(string scriptCode)
        {
            // The braces keep the code as one block after the javascript: scheme, e.g. "a();"
            // becomes "javascript:{a();}".
            return "javascript:{" + scriptCode + "}";
        }

        public static string CodeDoCloseDialog()
        {
            // Works only when the page is loaded inside a SharePoint modal dialog frame, where
            // frameElement exposes commitPopup.
            return "window.frameElement.commitPopup();";
        }

        public static string CodeDoPostBack()
        {
            return CodeDoPostBack("");
        }

        public static string CodeDoPostBack(string arg)
        {
            // Posts the page back to itself with arg as the event argument, e.g. "Save" gives
            // __doPostBack("__Page", "Save");.
            return "__doPostBack(\"__Page\", \"" + arg + "\");";
        }

        public static string CodeDoShowMessage(string message)
        {
            // The message sits inside single quotes, so an apostrophe in it ends the string early.
            return "alert('" + message + "');";
        }

        public static string CodeSetTitleSharepointListDialog(string title)
        {
            return "document.title = \"" + title + "\";";
        }

        public static string CodeDoOpenInNewWindow(string url, int width, int height)

        {
            // The window name is fixed, so later calls load into the already open window; e.g. 800
            // and 600 give "width=800,height=600,...".
            return "window.open('" + url + "','mywindow','width=" + width + ",height=" + height +
                   ",toolbar=yes,location=yes,directories=yes,status=yes,menubar=yes,scrollbars=yes,copyhistory=yes,resizable=yes');";
        }

        /// <summary>
        /// Every anchor whose id contains any given id gets an onclick that posts back a "Ribbon"
        /// event carrying the matched name. The inner loop does not stop at a match, so a link
        /// matching several names keeps the last one's handler. The "\"+buttonName+\"" piece
        /// splices the JavaScript variable into the text given to new Function.
        /// </summary>
        public static string CodeSetRibbonEvents(string[] ribbonButtonIds)
        {
            return
                "    var allLinks = document.getElementsByTagName(\"A\");" +
                "    var buttons = [" +
                Shared.ArrayToString(ribbonButtonIds.Select(it => "\"" + it + "\"").ToArray(), ", ") + "];" +
                "    for (var i = 0; i < allLinks.length; i++)" +
                "    {" +
                "        var link = allLinks[i];" +
                "        for (var i2 = 0; i2 < buttons.length; i2++)" +
                "        {" +
                "            var buttonName = buttons[i2];" +
                "            if (link.id.indexOf(buttonName) != -1)" +
                "            {" +
                "                link.onclick =" +
                "                    new Function(\"__doPostBack(\\\"__Page\\\", \\\"" + Shared.ConvertToClientControlEventArg("Ribbon", "\"+buttonName+\"", false.ToString()) + "\\\");return true;\");" +
                "            }" +
                "        }" +
                "    }";
        }

        /// <summary>
        /// Where document.selection exists, the script reads the bookmark character code at the
        /// caret, moves the caret to 0, and reads it again. The difference gives the position, and
        /// the caret is then put back there. Other browsers read selectionStart, and 0 is returned
        /// when neither API exists.
        /// </summary>
        public static string FunctionGetCaretPosition()
        {
            return
                @"function FunctionGetCaretPosition(parTextBoxId)" + Environment.NewLine + @"{" + Environment.NewLine +
                @"    var textBox = document.getElementById(parTextBoxId);" + Environment.NewLine +
                @"    textBox.focus();" + Environment.NewLine + Environment.NewLine +
                @"    var ret = 0;" + Environment.NewLine + Environment.NewLine +
                @"    /* Internet Explorer Caret Position (TextArea) */" + Environment.NewLine +
                @"    if (document.selection && document.selection.createRange)" + Environment.NewLine +
                @"    {" + Environment.NewLine +
                @"        var fncCharCodeAt2 =" + Environment.NewLine +
                @"        new Function(""return document.selection.createRange().getBookmark().charCodeAt(2);"");" + Environment.NewLine +
                @"        var fncSetCaretPosition =" + Environment.NewLine +
                @"        new Function(""parTextBoxId"", ""parPosition"", ""var textBox=document.getElementById(parTextBoxId); textBox.focus(); if (textBox.setSelectionRange){textBox.setSelectionRange(parPosition, parPosition); } else if (textBox.createTextRange) { var range = textBox.createTextRange(); range.collapse(true); range.moveEnd(\""character\"", parPosition); range.moveStart(\""character\"", parPosition); range.select(); } return true;"");" +
                Environment.NewLine + Environment.NewLine +
                @"        var charCodeAt2 = document.selection.createRange().getBookmark().charCodeAt(2);" +
                Environment.NewLine +
                @"        fncSetCaretPosition(parTextBoxId, 0);" + Environment.NewLine +
                @"        var charCodePos0 = document.selection.createRange().getBookmark().charCodeAt(2);" +
                Environment.NewLine +
                @"        ret = charCodeAt2 - charCodePos0;" + Environment.NewLine +
                @"        fncSetCaretPosition(parTextBoxId, ret);" + Environment.NewLine + @"    }" + Environment.NewLine +
                @"    /* Firefox Caret Position (TextArea) */" + Environment.NewLine + @"    else" +
                Environment.NewLine + @"    {" + Environment.NewLine + @"        if (textBox.setSelectionRange)" +
                Environment.NewLine + @"            ret = textBox.selectionStart;" + Environment.NewLine +
                @"    }" + Environment.NewLine + Environment.NewLine + @"    return ret;" + Environment.NewLine +
                @"}";
        }

        /// <summary>
        /// Collapses the selection to parPosition, using setSelectionRange where available and a
        /// collapsed text range otherwise.
        /// </summary>
        public static string FunctionSetCaretPosition()
        {
            return
                @"function FunctionSetCaretPosition(parTextBoxId, parPosition)" + Environment.NewLine + @"{" +
                Environment.NewLine +
                "\tvar textBox=document.getElementById(parTextBoxId);" + Environment.NewLine +
                "\ttextBox.focus(); " + Environment.NewLine + "\tif (textBox.setSelectionRange)" +
                Environment.NewLine + "\t{" + Environment.NewLine +
                "\t\ttextBox.setSelectionRange(parPosition, parPosition); " + Environment.NewLine + "\t}" +
                Environment.NewLine + "\telse if (textBox.createTextRange) " + Environment.NewLine + "\t{ " +
                Environment.NewLine + "\t\tvar range = textBox.createTextRange(); " + Environment.NewLine +
                "\t\trange.collapse(true); " + Environment.NewLine +
                "\t\trange.moveEnd(\"character\", parPosition);" + Environment.NewLine +
                "\t\trange.moveStart(\"character\", parPosition);" + Environment.NewLine +
                "\t\trange.select();" + Environment.NewLine + "\t} " + Environment.NewLine +
                "\treturn true;" + Environment.NewLine + @"}";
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
