/*
 * Helpers for SharePoint list pages and for turning request and text values into typed data.
 * Ribbon postbacks go through GetPageParams and ConvertFromClientControlEventArg, which reverses
 * ConvertToClientControlEventArg. A first pass whose argument is "False" schedules a second
 * postback carrying "True", and only that second pass reaches the save callback. Other methods
 * classify list dialog requests by their URL parameter, walk control trees level by level, parse
 * strings into nullable value types, replace custom actions and field titles on a site, and
 * convert between absolute, server and relative URLs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Administration;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Diagnostics;
using System.Reflection;

namespace My
{
    public static partial class Shared
    {
        /// <summary>
        /// Handles ribbon postbacks in two rounds. The event argument must decode to parent
        /// "Ribbon" with exactly one argument. If that argument equals false.ToString() ("False",
        /// compared case-sensitively), a startup script posts back again with the same sender and
        /// "True", and the method returns. On that second round, only the Publish command calls
        /// funcBtnSaveClick, with null sender and arguments. Any other sender, or an argument count
        /// other than one, does nothing.
        /// </summary>
        public static void ListItemProcessRibbonEvents(object thisClass, Page page, Action<object, EventArgs> funcBtnSaveClick)
        {
            var pageParams = GetPageParams(page.Request);

            // The lookup uses the cleaned keys from GetPageParams; "__EVENTARGUMENT" holds none of
            // the removed pieces, so it survives cleaning unchanged.
            if (pageParams.Keys.Contains("__EVENTARGUMENT"))
            {
                string senderParentId;
                string senderId;
                string[] args;

                var converted = Shared.ConvertFromClientControlEventArg(pageParams["__EVENTARGUMENT"], out senderParentId, out senderId, out args);
                if (converted)
                {
                    if (senderParentId == "Ribbon")
                    {
                        if (args.Length == 1)
                        {
                            var arg0 = args[0];
                            if (arg0 == false.ToString())
                            {
                                JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeDoPostBack(Shared.ConvertToClientControlEventArg(senderParentId, senderId, true.ToString())));
                                return;
                            }
                            switch (senderId)
                            {
                                case "Ribbon.ListForm.Edit.Commit.Publish":
                                    funcBtnSaveClick(null, null);
                                    break;
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Joins parent id, sender id and every argument with the same GetDelimiter(1) separator.
        /// ConvertFromClientControlEventArg splits on that separator, so the two must keep using
        /// the same delimiter.
        /// </summary>
        public static string ConvertToClientControlEventArg(string senderParentId, string senderId, params string[] args)
        {
            return senderParentId + Shared.GetDelimiter(1) + senderId + Shared.GetDelimiter(1) + Shared.ArrayToString(args.ToArray(), Shared.GetDelimiter(1));
        }
        /// <summary>
        /// Outputs start as empty strings and an empty array, so callers get defined values even
        /// when false is returned.
        /// </summary>
        public static bool ConvertFromClientControlEventArg(string clientControlEventArg, out string senderParentId, out string senderId, out string[] args)
        {
            senderParentId = "";
            senderId = "";
            args = new string[] { };

            // StringSplitOptions.None keeps empty parts, so empty ids or arguments still count. An
            // argument that itself contains the delimiter comes back as several arguments.
            var vals = clientControlEventArg.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None);
            // Fewer than three parts means no argument section at all; for example "a" plus
            // delimiter plus "b" gives two parts and returns false.
            if (vals.Length < 3)
            {
                return false;
            }
            senderParentId = vals[0];
            senderId = vals[1];
            args = vals.Skip(2).ToArray();

            return true;
        }

        /// <summary>
        /// Collects the control and all its descendants, then sets CausesValidation to false on
        /// each one that has a public property of that name, found by reflection. Postbacks from
        /// these controls then skip page validation. Controls without the property are left alone.
        /// </summary>
        public static void FixAspForm(System.Web.UI.Control control)
        {
            var childs = GetChilds(new System.Web.UI.Control[] { control });

            Array.ForEach(childs.Select(it => new { it = it, property = it.GetType().GetProperty("CausesValidation") }).
                    Where(it => it.property != null).
                    ToArray(),
                    pair =>
                    {
                        pair.property.SetValue(pair.it, false, null);
                    });
        }
        public static System.Web.UI.Control[] GetChilds(System.Web.UI.Control[] controls)
        {
            return GetChilds(controls, it => it.Controls.Cast<System.Web.UI.Control>());
        }
        /// <summary>
        /// Walks level by level. The result holds all roots, then all their children, then the
        /// grandchildren, until a level comes back empty. funcGetChilds must describe a tree, since
        /// nothing tracks visited nodes: a node reachable from two parents is listed twice.
        /// </summary>
        public static T[] GetChilds<T>(T[] objects, Func<T, IEnumerable<T>> funcGetChilds)
        {
            var ret = new List<T>();

            var selection = objects;
            while (selection.Length > 0)
            {
                ret.AddRange(selection);

                // ToArray fixes the next level before the loop test, so each pass calls
                // funcGetChilds once per node.
                selection = selection.
                                Select(it => funcGetChilds(it)).
                                SelectMany(it2 => it2).
                                ToArray();
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Reads the dialog page address from the "URL" request parameter.
        /// </summary>
        public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked)
        {
            return GetListDialogType(httpRequest, out isLinkToItemClicked, "URL");
        }
        /// <summary>
        /// Chooses the dialog type by substring of the URL parameter, tested in the order
        /// NewItem.aspx, EditForm.aspx, DispForm.aspx. Any other value falls back to New.
        /// isLinkToItemClicked can become true only for the display form.
        /// </summary>
        public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked, string parameterUrlName)
        {
            isLinkToItemClicked = false;
            var pageUrl = ToString(httpRequest.Params[parameterUrlName]);

            if (pageUrl.Contains("NewItem.aspx"))
            {
                return ListDialogType.New;
            }
            else if (pageUrl.Contains("EditForm.aspx"))
            {
                return ListDialogType.Edit;
            }
            else if (pageUrl.Contains("DispForm.aspx"))
            {
                // Counts as a link click when a Source parameter is present and RootFolder is
                // absent. Both are checked by exact key name.
                isLinkToItemClicked = httpRequest.Params.AllKeys.Contains("Source") && !httpRequest.Params.AllKeys.Contains("RootFolder");

                return ListDialogType.Disp;
            }
            else
            {
                return ListDialogType.New;
            }
        }
        public static void SetListItemDialogTitle(object thisClass, Page page, ListDialogType listDialogType)
        {
            // Uses a fixed title when Consts.mListDialogTitles has no entry for the dialog type.
            var title = Consts.mListDialogTitles.Keys.Contains(listDialogType) ? Consts.mListDialogTitles[listDialogType] : "HarePoint Short URL";
            SetListItemDialogTitle(thisClass, page, title);
        }
        public static void SetListItemDialogTitle(object thisClass, Page page, string title)
        {
            JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetTitleSharepointListDialog(title));
        }

        /// <summary>
        /// Returns -1 when ID is missing or not an integer. For example, "12" gives 12 and "abc"
        /// gives -1. The presence check compares key names exactly, so a parameter sent as "id"
        /// also gives -1.
        /// </summary>
        public static int GetListDialogItemId(HttpRequest httpRequest)
        {
            string idName = "ID";
            if (!httpRequest.Params.AllKeys.ToList().Contains(idName))
            {
                return -1;
            }

            var idStr = ToString(httpRequest.Params[idName]);
            int id;
            // int.TryParse without a culture uses the current culture and integer style, so "-5"
            // parses to -5.
            var isParsed = int.TryParse(idStr, out id);
            if (!isParsed)
            {
                return -1;
            }

            return id;
        }

        /// <summary>
        /// Builds a dictionary from every request parameter with a non-null key; values go through
        /// ToString. Keys are cleaned by removing "&amp;", "amp", ",", "." and ";" and then
        /// trimming, so "amp;ID" becomes "ID". The "amp" removal applies anywhere in a key, so
        /// "Example" becomes "Exle". Two keys that clean to the same text make ToDictionary throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, string> GetPageParams(HttpRequest httpRequest)
        {
            Func<string, string> funcReplace = (it) =>
            {
                var ret = it;

                var cancelChars = new[] { "&", "amp", "," , ".", ";" };
                Array.ForEach(cancelChars, (str) => ret = ret.Replace(str, ""));

                ret = ret.Trim();
                return ret;
            };
            return httpRequest.Params.AllKeys.Where(it=> it != null).
                                    Select(key => new { key = key, val = ToString(httpRequest.Params[key]) }).
                                    ToDictionary(p => funcReplace(p.key), el => el.val);
        }

        /// <summary>
        /// True when the cleaned request parameters contain a "WebApplicationId" key.
        /// </summary>
        public static bool IsWebApplicationSelectorEvent(Page page)
        {
            return GetPageParams(page.Request).Keys.Contains("WebApplicationId");
        }

        /// <summary>
        /// Succeeds only if the Uri constructor accepts the text as an absolute URI. A relative
        /// path such as "/sites/a", or null, throws and gives false.
        /// </summary>
        public static bool CheckUrl(string url)
        {
            try
            {
                new Uri(url);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Extension that returns null for text it cannot parse and throws NotSupportedException
        /// for target types it does not handle. The input goes through ToString first.
        /// </summary>
        public static T? TryParse<T>(this string val) where T : struct
        {
            val = ToString(val);

            // Enums match member names only, ignoring case. Numeric text such as "1" matches no
            // name, and FirstOrDefault on the empty sequence gives null.
            if (typeof(T).IsEnum)
            {
                var valLower = val.ToLower();
                return Enum.GetValues(typeof(T)).Cast<T>().
                            Where(it => it.ToString().ToLower() == valLower).
                            Select(it => new T?(it)).
                            FirstOrDefault();
            }
            Type tType = typeof(T);

            if (tType == typeof(bool))
            {
                bool b;
                var isParsed = false;
                // Integer text is tried first: "0" gives false and any other integer, for example
                // "2", gives true. Anything else falls back to bool.TryParse, which accepts "true"
                // or "False" in any case.
                var n = TryParse<int>(val);
                if (n.HasValue)
                {
                    isParsed = true;
                    b = Convert.ToBoolean(n.Value, CultureInfo.InvariantCulture);
                }
                else
                {
                    isParsed = bool.TryParse(val, out b);
                }
                if (!isParsed)
                {
                    return null;
                }
                // The as-cast to T? succeeds because this branch runs only when T is bool. The
                // other branches rely on the same rule.
                return (bool?)b as T?;
            }
            else if (tType == typeof(int) || tType == typeof(long))
            {
                // NumberStyles.Any with the invariant culture accepts signs, spaces and thousands
                // commas, so "1,000" parses to 1000.
                NumberStyles numberStyle = NumberStyles.Any;
                // Hex is used only with a lowercase "0x" prefix; for example "0x1F" becomes "1F"
                // and parses to 31. Replace drops every "0x" in the text, not just the prefix.
                if (val.StartsWith("0x"))
                {
                    val = val.Replace("0x", "");
                    numberStyle = NumberStyles.HexNumber;
                }
                if (tType == typeof(int))
                {
                    int n;
                    var isParsed = int.TryParse(val, numberStyle, CultureInfo.InvariantCulture, out n);
                    if (!isParsed)
                    {
                        return null;
                    }
                    return (int?)n as T?;
                }
                else if (tType == typeof(long))
                {
                    long n;
                    var isParsed = long.TryParse(val, numberStyle, CultureInfo.InvariantCulture, out n);
                    if (!isParsed)
                    {
                        return null;
                    }
                    return (long?)n as T?;
                }
            }
            else if (tType == typeof(float) || tType == typeof(double) || tType == typeof(decimal))
            {
                // More than one comma, or a comma before a dot, means commas are thousand
                // separators and are dropped, so "1,234.5" parses as 1234.5. More than one dot is
                // dropped the same way. A remaining comma is then the decimal mark. Example:
                // "1.234.567,8" loses its dots, becomes "1234567,8" and parses as 1234567.8.
                if (val.Where(it => it == ',').Count() > 1 || val.IndexOf(',') >= 0 && val.IndexOf(',') < val.LastIndexOf('.'))
                {
                    val = val.Replace(",", "");
                }
                if (val.Where(it => it == '.').Count() > 1)
                {
                    val = val.Replace(".", "");
                }
                val = val.Replace(",", ".");

                if (tType == typeof(float))
                {
                    float n;
                    // NumberStyles.Any also allows exponents, so "1.5e3" parses to 1500.
                    var isParsed = float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out n);
                    if (!isParsed)
                    {
                        return null;
                    }
                    return (float?)n as T?;
                }
                else if (tType == typeof(double))
                {
                    double n;
                    var isParsed = double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out n);
                    if (!isParsed)
                    {
                        return null;
                    }
                    return (double?)n as T?;
                }
                else if (tType == typeof(decimal))
                {
                    decimal n;
                    var isParsed = decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out n);
                    if (!isParsed)
                    {
                        return null;
                    }
                    return (decimal?)n as T?;
                }
            }
            else
            {
                if (tType == typeof(Guid))
                {
                    var gVal = Guid.Empty;
                    var isParsed = true;
                    try
                    {
                        // The Guid constructor throws on text it cannot read; the catch turns that
                        // into null.
                        gVal = new Guid(val);
                    }
                    catch { isParsed = false; }
                    if (!isParsed)
                    {
                        return null;
                    }
                    return (Guid?)gVal as T?;
                }
                else if (tType == typeof(DateTime))
                {
                    long longVal;
                    DateTime dtVal;
                    // Digit-only text that fits in a long takes priority over date parsing and is
                    // read as ticks. For example, "0" gives DateTime.MinValue. Other text goes to
                    // DateTime.TryParse, which uses the current culture.
                    var isLongParsed = long.TryParse(val, out longVal);
                    var isDateTimeParsed = DateTime.TryParse(val, out dtVal);
                    if (!isLongParsed)
                    {
                        if (!isDateTimeParsed)
                        {
                            return null;
                        }
                        else
                        {
                            return (DateTime?)dtVal as T?;
                        }
                    }
                    else
                    {
                        return (DateTime?)new DateTime(longVal) as T?;
                    }
                }
                else if (tType == typeof(Version))
                {
                    var isParsed = false;
                    Version vVal = null;
                    try
                    {
                        vVal = new Version(val);
                        isParsed = true;
                    }
                    catch
                    {
                        isParsed = false;
                    }
                    if (!isParsed)
                    {
                        return null;
                    }
                    return vVal as T?;
                }
            }
            // Reached by every target type not handled above, for example short or TimeSpan.
            throw new NotSupportedException(tType.Name + " not supported");
        }
        /// <summary>
        /// Supports only Version. Text that the Version constructor rejects, including null, gives
        /// null. Any other class type throws NotSupportedException.
        /// </summary>
        public static T TryParseClass<T>(string val) where T : class
        {
            Type tType = typeof(T);

            if (tType == typeof(Version))
            {
                var isParsed = false;
                Version vVal = null;
                try
                {
                    vVal = new Version(val);
                    isParsed = true;
                }
                catch
                {
                    isParsed = false;
                }
                if (!isParsed)
                {
                    return null;
                }
                return vVal as T;
            }
            throw new NotSupportedException(tType.Name + " not supported");
        }

        /// <summary>
        /// Returns the default-zone address of the local Central Administration web application
        /// without a trailing slash.
        /// </summary>
        public static string GetSiteCentralAdministrationUrl()
        {
            return SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri.TrimEnd('/');
        }
        /// <summary>
        /// Opens the Central Administration site through GetSite, using the address from
        /// GetSiteCentralAdministrationUrl.
        /// </summary>
        public static SPSite GetSiteCentralAdministration()
        {
            return GetSite(GetSiteCentralAdministrationUrl());
        }

        /// <summary>
        /// True only while SharePoint has a current request context. Code running outside a
        /// SharePoint web request sees null here.
        /// </summary>
        public static bool IsCodeInBrowser()
        {
            return SPContext.Current != null;
        }

        /// <summary>
        /// For each parameter, deletes every custom action on the web with the same Name. When
        /// install is true, it then adds a fresh one filled by Fill. Installing twice therefore
        /// still leaves one action per name, and uninstalling removes all duplicates. The site and
        /// web are reopened by ID, so changes go through objects that the using blocks dispose
        /// here, not through spWebParam.
        /// </summary>
        public static void MenuItemInstallUninstall(SPWeb spWebParam, SPUserCustomActionParam[] sctructSPUserCustomActions, bool install)
        {
            var spSiteId = spWebParam.Site.ID;
            var spWebId = spWebParam.ID;

            using (var spSite = Shared.GetSite(spSiteId))
            {
                using (var spWeb = Shared.GetWeb(spSite, spWebId))
                {
                    // Allows updates without form digest validation, for example when called
                    // during a GET request.
                    spWeb.AllowUnsafeUpdates = true;

                    Array.ForEach(sctructSPUserCustomActions, sctructSPUserCustomAction =>
                    {
                        // ToArray copies the matches before deleting, so the UserCustomActions
                        // collection is not enumerated while it changes.
                        var spUserCustomActions = spWeb.UserCustomActions.Cast<SPUserCustomAction>().
                                                                          Where(it => it.Name == sctructSPUserCustomAction.Name).ToArray();

                        Array.ForEach(spUserCustomActions, spUserCustomAction =>
                        {
                            spUserCustomAction.Delete();
                        });
                        // Saves the deletions before any new action is added.
                        spWeb.Update();

                        if (install)
                        {
                            var spUserCustomAction = spWeb.UserCustomActions.Add();
                            sctructSPUserCustomAction.Fill(spUserCustomAction);
                            spUserCustomAction.Update();

                            spWeb.Update();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sets the display title of the field whose StaticName is "LinkTitle" in the named list.
        /// Nothing changes if that field is missing. The work runs inside Threading.TryUpdate,
        /// which hands back an exception instead of throwing. This method rethrows it, so callers
        /// still see failures.
        /// </summary>
        public static void ListFieldTitleNameChange(Guid siteGuid, Guid webGuid, string listTitle, string fieldTitleDestinationTitle)
        {
            Exception exc = Threading.TryUpdate(
                () =>
                {
                    using (var spSite = GetSite(siteGuid))
                    {
                        using (var spWeb = GetWeb(spSite, webGuid))
                        {
                            var spList = GetList(spWeb, listTitle);
                            // SingleOrDefault throws if more than one field has this static name.
                            var spField = spList.Fields.Cast<SPField>().SingleOrDefault(it => it.StaticName == "LinkTitle");

                            if (spField != null)
                            {
                                spField.Title = fieldTitleDestinationTitle;
                                spField.Update();
                            }
                        }
                    }
                });
                
            if(exc != null)
            {
                throw exc;
            }
        }

        /// <summary>
        /// Builds the "ID;#Name" form of a user field value; for example, ID 7 and name "User" give
        /// "7;#User".
        /// </summary>
        public static string GetListFieldUserValue(SPUser spUser)
        {
            return spUser.ID + ";#" + spUser.Name;
        }

        public static bool IsFeatureEventReceiverRunnedFromVisualStudio()
        {
            var currProcess = Process.GetCurrentProcess();
            if (currProcess == null)
            {
                return false;
            }
            // Compares the process name case-sensitively against the substring.
            return currProcess.ProcessName.Contains("vssphost");
        }

        public static string GetServerUrl(SPSite spSite)
        {
            return GetServerUrl(GetSiteAbsoluteUrl(spSite));
        }
        public static string GetServerUrl(string absoluteUrl)
        {
            return ArrayToString(absoluteUrl.Split('/').Take(3).ToArray(), "/");
        }

        public static string GetSiteAbsoluteUrl(SPSite spSite)
        {
            return spSite.Url;
        }
        public static string GetSiteRelativeUrl(SPSite spSite)
        {
            // The site root's server-relative URL "/" trims to an empty string, so callers can
            // append "/..." paths without doubling the slash.
            return spSite.ServerRelativeUrl.TrimEnd('/');
        }

        public static string GetWebAbsoluteUrl(SPWeb spWeb)
        {
            return spWeb.Url;
        }
        public static string GetWebRelativeUrl(SPWeb spWeb)
        {
            // As with sites, the root web's "/" becomes an empty string.
            return spWeb.ServerRelativeUrl.TrimEnd('/');
        }

        public static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, SPWebApplication spWebApplication)
        {
            return GetRelativeUrlFromAbsoluteUrl(pageUrl, GetWebApplicationUrl(spWebApplication));
        }
        public static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, SPSite spSiteOfAbsoluteUrl)
        {
            return GetRelativeUrlFromAbsoluteUrl(pageUrl, GetSiteAbsoluteUrl(spSiteOfAbsoluteUrl));
        }
        public static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, SPWeb spWebOfAbsoluteUrl)
        {
            return GetRelativeUrlFromAbsoluteUrl(pageUrl, GetWebAbsoluteUrl(spWebOfAbsoluteUrl));
        }
        private static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, string spWebApplicationOrSpSiteOrSpWebAbsoluteUrl)
        {
            var pageSplits = pageUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            var spWebAbsoluteSplits = spWebApplicationOrSpSiteOrSpWebAbsoluteUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            var pageWebApplicationRelativeSplits = pageSplits.Skip(spWebAbsoluteSplits.Length).ToArray();
            return "/" + ArrayToString(pageWebApplicationRelativeSplits, "/");
        }

        public static string GetPageUrl(HttpRequest httpRequest)
        {
            return (GetServerUrl(httpRequest.Url.AbsoluteUri) + httpRequest.RawUrl).TrimEnd('/');
        }
    }
}
