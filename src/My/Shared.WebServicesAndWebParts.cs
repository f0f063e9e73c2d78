/*
 * Static helpers used by the layout pages and web parts. Settings are stored as key/value items in
 * a properties list, and multi-part values are joined with the level-one delimiter from
 * GetDelimiter. Short URL support builds short URL strings and filters web applications, sites and
 * webs down to those where the matching feature is activated. SOAP proxies are created under
 * RunWithElevatedPrivileges and report failures through an out exception instead of throwing.
 * Further helpers remove and re-add features, add theme stylesheets to pages and hide sibling web
 * parts.
 */
using System;
using System.Linq;
using System.Web.Services.Protocols;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using AspWebPart = System.Web.UI.WebControls.WebParts.WebPart;
using SPWebPart = Microsoft.SharePoint.WebPartPages.WebPart;
using SPWebPartManager = Microsoft.SharePoint.WebPartPages.SPWebPartManager;

namespace My
{
  public static partial class Shared
  {
    #region Settings

    /// <summary>
    /// The decoded text must split into exactly three parts on the level-one delimiter, for example
    /// "dom&lt;;&gt;user&lt;;&gt;pw"; otherwise false is returned and all three outputs stay empty
    /// strings.
    /// </summary>
    public static bool SettingServersCredentialsConvertFromCryptedString(string cryptedString, out string domain, out string userName, out string password)
    {
      domain = userName = password = "";
      if (cryptedString == null)
        return false;

      var credentialParts = ConvertFromCryptedString(cryptedString).Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
      if (credentialParts.Length != 3)
        return false;

      domain = credentialParts[0];
      userName = credentialParts[1];
      password = credentialParts[2];
      return true;
    }

    public static string[] SettingLicensesGet(SPSServiceInfo spsServiceInfo)
    {
      // A missing setting becomes an empty string, so the result is an empty array; "a<;>b<;>"
      // yields two entries because empty pieces are dropped.
      return (ListPropertiesGetProperty(spsServiceInfo, "licenses") ?? "").Split(new[] { GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The install time is stored as a tick count; a value that does not parse as a long gives null
    /// rather than an exception.
    /// </summary>
    public static DateTime? SettingInstalledTimeGet(SPSServiceInfo spsServiceInfo)
    {
      var installedTimeString = ListPropertiesGetProperty(spsServiceInfo, "installedTime");
      var installedTimeTicks = TryParse<long>(installedTimeString);
      if (installedTimeTicks.HasValue)
        return new DateTime(installedTimeTicks.Value);

      return null;
    }

    public static bool SettingsUrlReplacementGet(SPFarm spFarm, SPSServiceInfo spsServiceInfo, out SPWebApplication spWebApplication, out SPSite spSite, out string urlPrefix)
    {
      return SettingsUrlReplacementGetFromValue(spFarm, ListPropertiesGetProperty(spsServiceInfo, "urlReplacement"), out spWebApplication, out spSite, out urlPrefix);
    }

    #endregion Settings

    #region Short URLs

    /// <summary>
    /// True only when every character is a letter or digit; an empty string passes because both
    /// counts are 0, and null throws.
    /// </summary>
    public static bool CheckUrlPrefixCharacters(string value)
    {
      return value.Length == value.Where(it => char.IsLetterOrDigit(it)).Count();
    }

    /// <summary>
    /// The value is lower-cased before the lookup, so "Admin" and "admin" hit the same entry in the
    /// forbidden-word list.
    /// </summary>
    public static bool CheckUrlPrefixWords(string value)
    {
      return !Consts.mShortUrlPrefixWrongWords.Contains(value.ToLower());
    }

    /// <summary>
    /// With site URL S, prefix "go" and name "abc" the result is S + "/go/abc"; a null or empty
    /// prefix gives S + "/abc".
    /// </summary>
    public static string GetShortUrl(SPSite spSiteForShortUrl, string urlPrefix, string shortUrlName)
    {
      if (!string.IsNullOrEmpty(urlPrefix))
        return GetSiteAbsoluteUrl(spSiteForShortUrl) + "/" + urlPrefix + "/" + shortUrlName;

      return GetSiteAbsoluteUrl(spSiteForShortUrl) + "/" + shortUrlName;
    }

    /// <summary>
    /// Keeps web applications where the solution is deployed, the web-application feature is active
    /// and at least one site collection has the site feature active.
    /// </summary>
    public static SPWebApplication[] GetWebApplicationsForUrlReplacing(SPFarm spFarm)
    {
      return GetWebApplicationsWhereDeployedSolution(spFarm)
        .Where(spWebApplication =>
          spWebApplication.Features.Cast<SPFeature>().Select(it => it.DefinitionId).Contains(Consts.mFeatureWebApplicationGuid)
          && GetSitesOfWebApplicationsForUrlReplacing(new[] { spWebApplication }).Length > 0)
        .ToArray();
    }

    /// <summary>
    /// Only site collections with the site feature activated are kept, and each one is obtained
    /// again by its ID through GetSite.
    /// </summary>
    public static SPSite[] GetSitesOfWebApplicationsForUrlReplacing(SPWebApplication[] spWebApplications)
    {
      return GetSitesOfWebApplications(spWebApplications)
        .Where(spSite => spSite.Features.Cast<SPFeature>().Select(it => it.DefinitionId).Contains(Consts.mFeatureSiteGuid))
        .Select(spSite => GetSite(spSite.ID))
        .ToArray();
    }

    /// <summary>
    /// Filters the given webs in memory, keeping those where the web-level feature is activated.
    /// </summary>
    public static SPWeb[] GetWebsForUrlReplacing(SPWeb[] spWebs)
    {
      return spWebs
        .Where(spWeb => spWeb.Features.Cast<SPFeature>().Select(it => it.DefinitionId).Contains(Consts.mFeatureWebGuid))
        .ToArray();
    }

    #endregion Short URLs

    #region Web services

    /// <summary>
    /// Returns null when anything fails; the inner catch handles errors raised inside the elevated
    /// delegate and the outer one handles errors from the elevation call itself, and both are
    /// logged.
    /// </summary>
    public static SPSServiceInfo GetServiceInfoCentralAdministration()
    {
      SPSServiceInfo ret = null;
      try
      {
        SPSecurity.RunWithElevatedPrivileges(() =>
        {
          try
          {
            var spSite = GetSiteCentralAdministration();
            var spWeb = spSite.RootWeb;
            // The root web's absolute URL and the site and web IDs are packed into a service info
            // that targets the remote caller service.
            ret = new SPSServiceInfo(GetWebAbsoluteUrl(spWeb), spSite.ID, spWeb.ID, WebServiceReference.RemoteCaller, false);
          }
          catch (Exception ex)
          {
            LogOSWriteError("Failed to get site Central Administration info.", ex);
          }
        });
      }
      catch (Exception ex)
      {
        LogOSWriteError("Failed to get site Central Administration info.", ex);
      }
      return ret;
    }

    public static string GetWebServiceUrl(string webUrl, WebServiceReference webService, bool isVtiBinFolder)
    {
      return webUrl + GetWebServiceRelativeUrl(webService, isVtiBinFolder);
    }

    /// <summary>
    /// For a reference whose text is "Foo", this returns "/_layouts/JalroVan/Foo.asmx", or
    /// "/_vti_bin/foo.asmx" when the _vti_bin folder is requested, which is the only form that is
    /// lower-cased.
    /// </summary>
    public static string GetWebServiceRelativeUrl(this WebServiceReference webService, bool isVtiBinFolder)
    {
      if (!isVtiBinFolder)
        return "/_layouts/JalroVan/" + webService.ToString() + ".asmx";

      return "/_vti_bin/" + webService.ToString().ToLower() + ".asmx";
    }

    public static T GetWebServiceInstance<T>(SPSServiceInfo spsServiceInfo, Action<T> actionServiceCheckAccess) where T : SoapHttpClientProtocol, new()
    {
      Exception exception;
      return GetWebServiceInstance<T>(spsServiceInfo, actionServiceCheckAccess, out exception);
    }

    /// <summary>
    /// The proxy is built inside the elevated block, so its default credentials are those of the
    /// elevated context. The access-check action runs on it right away, and any exception from it
    /// or from construction clears the result to default(T).
    /// </summary>
    public static T GetWebServiceInstance<T>(SPSServiceInfo spsServiceInfo, Action<T> actionServiceCheckAccess, out Exception exception) where T : SoapHttpClientProtocol, new()
    {
      var url = spsServiceInfo.ServiceAbsoluteUrl;
      exception = null;
      Exception exceptionCall = null;
      var ret = default(T);
      try
      {
        SPSecurity.RunWithElevatedPrivileges(() =>
        {
          try
          {
            ret = new T();
            ret.Url = url;
            ret.UseDefaultCredentials = true;
            ret.PreAuthenticate = true;
            actionServiceCheckAccess(ret);
          }
          catch (Exception ex)
          {
            exceptionCall = ex;
          }
        });
      }
      catch (Exception ex)
      {
        exceptionCall = ex;
      }
      // The exception is copied out after elevation ends because the lambda can only set the
      // captured local, not the out parameter.
      exception = exceptionCall;
      if (exception != null)
        ret = default(T);
      return ret;
    }

    public static TFuncRet WebServiceCall<TService, TFuncRet>(SPSServiceInfo spsServiceInfo, Func<TService, TFuncRet> func) where TService : SoapHttpClientProtocol, new()
    {
      Exception exception;
      return WebServiceCall<TService, TFuncRet>(spsServiceInfo, func, out exception);
    }

    /// <summary>
    /// This follows the same pattern as GetWebServiceInstance, but it returns the value produced by
    /// func. Whenever an exception is captured, the result is reset to default(TFuncRet), so
    /// callers must check the out exception to tell a failure from a genuine default value.
    /// </summary>
    public static TFuncRet WebServiceCall<TService, TFuncRet>(SPSServiceInfo spsServiceInfo, Func<TService, TFuncRet> func, out Exception exception) where TService : SoapHttpClientProtocol, new()
    {
      var url = spsServiceInfo.ServiceAbsoluteUrl;
      exception = null;
      Exception exceptionCall = null;
      var ret = default(TFuncRet);
      var webService = default(TService);
      try
      {
        SPSecurity.RunWithElevatedPrivileges(() =>
        {
          try
          {
            webService = new TService();
            webService.Url = url;
            webService.UseDefaultCredentials = true;
            webService.PreAuthenticate = true;
            ret = func(webService);
          }
          catch (Exception ex)
          {
            exceptionCall = ex;
          }
        });
      }
      catch (Exception ex)
      {
        exceptionCall = ex;
      }
      exception = exceptionCall;
      if (exception != null)
        ret = default(TFuncRet);
      return ret;
    }

    #endregion Web services

    #region Lists

    public static void ListItemFormSetCreatedModifiedUserInfo(Control controlForSetVisibility, SPSListItem spsListItem, ListDialogType listDialogType, Action<string> funcSetCreatedDate, Action<UserField> funcSetCreatedUser, Action<string> funcSetModifiedDate, Action<UserField> funcSetModifiedUser)
    {
      // The assignment sets Visible to whether the dialog is Disp or Edit and then tests that same
      // value, so New forms hide the control and skip filling it.
      if (controlForSetVisibility.Visible = listDialogType == ListDialogType.Disp || listDialogType == ListDialogType.Edit)
      {
        // Created/Author and Modified/Editor are paired so that one loop fills both date-and-user
        // rows; null fields leave the matching callback uncalled.
        var pairs = new[]
        {
          new { funcSetDate = funcSetCreatedDate, spFieldName = "Created", funcSetUser = funcSetCreatedUser, userFieldFieldName = "Author" },
          new { funcSetDate = funcSetModifiedDate, spFieldName = "Modified", funcSetUser = funcSetModifiedUser, userFieldFieldName = "Editor" }
        };

        Array.ForEach(pairs, pair =>
        {
          if (spsListItem[pair.spFieldName] != null)
            pair.funcSetDate(((DateTime)spsListItem[pair.spFieldName]).ToString());

          if (spsListItem[pair.userFieldFieldName] != null)
          {
            // A display-mode UserField bound to the item's list ID, item ID and field name renders
            // the user, rather than a preformatted string.
            var userField = new UserField();
            userField.ControlMode = SPControlMode.Display;
            userField.ListId = spsListItem.ParentList.ID;
            userField.ItemId = spsListItem.ID;
            userField.FieldName = pair.userFieldFieldName;
            pair.funcSetUser(userField);
          }
        });
      }
    }

    /// <summary>
    /// Returns false only when the properties list cannot be found; a missing key is created first,
    /// so the value is always written to an item with that key.
    /// </summary>
    public static bool ListPropertiesSetProperty(SPWeb spWeb, string propertyName, string propertyValue)
    {
      var spListItem = ListPropertiesGetPropertyItem(spWeb, propertyName, true);
      if (spListItem == null)
        return false;

      Threading.List.ItemUpdate(ref spListItem, new[] { new ValuesGroup<string, object> { mVal1 = "value", mVal2 = propertyValue } });
      return true;
    }

    private static SPListItem ListPropertiesGetPropertyItem(SPWeb spWeb, string propertyName, bool isAddIfNoExists)
    {
      var spList = GetList(spWeb, "HarePoint Short URL Properties");
      if (spList == null)
        return null;

      // Keys are compared as exact, case-sensitive strings against each item's "key" field, with a
      // null key read as an empty string.
      var spListItem = GetListItem(spList, it => ToString<object>(it["key"]) == propertyName);
      if (spListItem == null)
      {
        if (isAddIfNoExists)
          spListItem = Threading.List.ItemAdd(ref spList, new[] { new ValuesGroup<string, object> { mVal1 = "key", mVal2 = propertyName } });
      }
      return spListItem;
    }

    /// <summary>
    /// Gives an empty string when the list, the item or its value is missing, so callers cannot
    /// tell "unset" from "set to empty".
    /// </summary>
    public static string ListPropertiesGetProperty(SPWeb spWeb, string propertyName)
    {
      var spListItem = ListPropertiesGetPropertyItem(spWeb, propertyName, false);
      return ToString<object>(spListItem == null ? null : spListItem["value"]);
    }

    public static string GetListViewGuidWithBrackets(SPView spView)
    {
      // The "B" format wraps the GUID in braces, and the result is upper-cased.
      return spView.ID.ToString("B").ToUpper();
    }

    #endregion Lists

    #region Strings

    public static string GetDelimiter(int level)
    {
      // The level sets how many semicolons appear: level 1 gives "<;>", level 3 gives "<;;;>", and
      // 0 or a negative level falls back to "<;>".
      return "<" + new string(';', level <= 0 ? 1 : level) + ">";
    }

    public static int ConvertStringToInt(string value, int defaultValue)
    {
      // Any text that does not parse, including null, yields the given default.
      return TryParse<int>(value) ?? defaultValue;
    }

    public static bool ConvertStringToBool(string value)
    {
      return TryParse<bool>(value) ?? false;
    }

    public static string ArrayToString(string[] array, string delimiter)
    {
      return string.Join(delimiter, array);
    }

    /// <summary>
    /// Null gives an empty string; any other value uses its own ToString().
    /// </summary>
    public static string ToString<T>(this T obj)
    {
      return ToString<T>(obj, it => it.ToString());
    }

    public static string ToString<T>(T obj, Func<T, string> funcToString)
    {
      if (obj != null)
        return funcToString(obj);

      return "";
    }

    #endregion Strings

    #region Farm and features

    public static SPSolution GetThisSolution(SPFarm spFarm)
    {
      // The solution name is matched case-insensitively, and null is returned when it is not in
      // the farm's solution store.
      return spFarm.Solutions.Cast<SPSolution>()
        .Where(it => it.Name.ToLower() == "JalroVan.wsp".ToLower())
        .FirstOrDefault();
    }

    public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm)
    {
      return GetWebApplicationsOnFarm(spFarm, null);
    }

    public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm, Func<SPWebApplication, bool> selector)
    {
      // Flattens the web applications of every SPWebService on the farm; a null selector keeps
      // them all.
      return spFarm.Services.OfType<SPWebService>()
        .Select(it => it.WebApplications)
        .SelectMany<SPWebApplicationCollection, SPWebApplication>(it => it)
        .Where(it => selector == null || selector(it))
        .ToArray();
    }

    /// <summary>
    /// Each matching feature is force-removed first, so passing install as true re-activates the
    /// feature from scratch. A failed add is logged and the loop moves on to the next site, but a
    /// failed removal is not caught.
    /// </summary>
    public static void FeautureSiteActivateOrDeactivate(SPSite[] spSites, Guid featureGuid, bool install)
    {
      Array.ForEach(spSites, spSite =>
      {
        var spFeatures = spSite.Features.Cast<SPFeature>().Where(it => it.DefinitionId == featureGuid).ToArray();
        Array.ForEach(spFeatures, spFeature => spSite.Features.Remove(spFeature.DefinitionId, true));

        if (install)
        {
          try
          {
            spSite.Features.Add(featureGuid);
          }
          catch (Exception ex)
          {
            LogOSWriteError("", ex);
          }
        }
      });
    }

    public static void FeautureWebActivateOrDeactivate(SPWeb[] spWebs, Guid featureGuid, bool install)
    {
      Array.ForEach(spWebs, spWeb =>
      {
        // Unsafe updates are allowed on each web before it is changed, because its feature
        // collection is modified next.
        spWeb.AllowUnsafeUpdates = true;
        var spFeatures = spWeb.Features.Cast<SPFeature>().Where(it => it.DefinitionId == featureGuid).ToArray();
        Array.ForEach(spFeatures, spFeature => spWeb.Features.Remove(spFeature.DefinitionId, true));

        if (install)
        {
          try
          {
            spWeb.Features.Add(featureGuid);
          }
          catch (Exception ex)
          {
            LogOSWriteError("", ex);
          }
        }
      });
    }

    #endregion Farm and features

    #region Web parts

    /// <summary>
    /// Every exception is logged and swallowed, so a styling failure never stops the page from
    /// loading.
    /// </summary>
    public static void WebPartFixStyles(Control thisClass, SPWeb spWeb)
    {
      try
      {
        var page = thisClass.Page;
        var themeUrl = ThmxTheme.GetThemeUrlForWeb(spWeb);

        string[] spFilesCssLayoutServerRelativeUrls;
        if (!string.IsNullOrEmpty(themeUrl))
        {
          var themeFolderPaths = new[] { "_catalogs\\theme\\Themed", "_themes" };
          // Looks in both theme locations for the subfolder that contains the file at the web's
          // theme URL, then links every file in that subfolder whose name starts with "layouts"
          // and ends with ".css".
          spFilesCssLayoutServerRelativeUrls = themeFolderPaths
            .Select(path => new { path, tryFolder = spWeb.GetFolder(path) })
            .Where(it => it.tryFolder.Exists)
            .Select(it => it.tryFolder.SubFolders.Cast<SPFolder>())
            .SelectMany(it => it)
            .Select(spFolder => new { spFolder, files = spFolder.Files.Cast<SPFile>() })
            .Where(it => it.files.Where(spFile => spFile.ServerRelativeUrl == themeUrl).Count() > 0)
            .Select(it => it.files
              .Where(spFile => spFile.Name.ToLower().StartsWith("layouts") && spFile.Name.ToLower().EndsWith(".css"))
              .Select(spFile => spFile.ServerRelativeUrl))
            .SelectMany(it => it)
            .ToArray();
        }
        else
          spFilesCssLayoutServerRelativeUrls = new[] { GetLayoutsFolderRealtivePath() + "/" + spWeb.RegionalSettings.LocaleId + "/styles/Themable/layouts.css" };

        Array.ForEach(spFilesCssLayoutServerRelativeUrls, spFilesCssLayoutServerRelativeUrl =>
        {
          var htmlLink = new HtmlLink { Href = spFilesCssLayoutServerRelativeUrl };
          htmlLink.Attributes.Add("rel", "stylesheet");
          htmlLink.Attributes.Add("type", "text/css");
          page.Header.Controls.Add(htmlLink);
        });

        // Only when hosted in a SharePoint web part is a startup script added; it clears the CSS
        // class of the element with ID "WebPart" followed by the qualifier, which removes the
        // chrome styling.
        var webPart = thisClass.Parent as SPWebPart;
        if (webPart != null)
          JavaScriptBuilder.SetStartupScript(thisClass, page,
            "var crlWebPart = (document.getElementById(\"WebPart" + webPart.Qualifier + "\"))" + Environment.NewLine +
            "if (crlWebPart)" + Environment.NewLine +
            "{" + Environment.NewLine +
            "\tcrlWebPart.className = \"\";" + Environment.NewLine +
            "}");
      }
      catch (Exception ex)
      {
        LogOSWriteError("", ex);
      }
    }

    /// <summary>
    /// Styles are fixed before the other web parts are hidden; hiding does nothing when the control
    /// is not inside a SharePoint web part.
    /// </summary>
    public static void WebPartFixStylesAndHide(Control thisControl, SPWeb spWeb)
    {
      WebPartFixStyles(thisControl, spWeb);
      WebPartHideOther(thisControl);
    }

    public static void WebPartHideOther(Control thisControl)
    {
      var thisWebPart = thisControl.Parent as SPWebPart;
      if (thisWebPart == null)
        return;

      // The web part's parent must be an SPWebPartManager, otherwise this cast throws.
      var spWebPartManager = (SPWebPartManager)thisWebPart.Parent;
      var webParts = spWebPartManager.WebParts.Cast<AspWebPart>().ToArray();
      // Every web part except this one is hidden, and this one is set visible.
      Array.ForEach(webParts, webPart => webPart.Hidden = webPart != thisWebPart);
    }

    /// <summary>
    /// Registers a startup script that wires ribbon events for the list form's Publish commit
    /// command.
    /// </summary>
    public static void ListItemFormSetEventsForRibbon(object thisClass, Page page)
    {
      JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetRibbonEvents(new[] { "Ribbon.ListForm.Edit.Commit.Publish" }));
    }

    #endregion Web parts
  }
}
