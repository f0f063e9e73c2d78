/*
 * Keeps the ShortBrunner settings as named string properties of the Central Administration service
 * info, through Shared. The Review, ActiveSite and UpdateFarm page classes all read and write them
 * through ShortBrunnerSettings. Review only shows the Short URL count, the maximum and the limit
 * mode. ActiveSite appends the current site collection to activeSites and raises shortUrlsCount by
 * one, while UpdateFarm writes the maximum and the limit flag from its form. Both writing pages go
 * through ShortBrunnerSettings.Save, which checks administrator rights and then the security
 * password before it writes anything.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace My.Layouts.ShortBrunner
{
  /// <summary>
  /// The outcome of ShortBrunnerSettings.Save. AccessDenied is decided before the password is
  /// looked at, so a user who is not a farm administrator gets it whatever password was typed.
  /// </summary>
  public enum AppSaveSettingsResult
  {
    Success = 0,
    AccessDenied = 1,
    WrongPassword = 2,
  }

  /// <summary>
  /// The settings of the ShortBrunner pages, kept in the properties list of Central Administration.
  /// </summary>
  internal static class ShortBrunnerSettings
  {
    /// <summary>
    /// Gives the stored string of the named property. Callers treat an empty value as unset: the
    /// pages pass defaults to the Shared converters, and ActiveSite's check skips empty values.
    /// </summary>
    internal static string Get(string name)
    {
      return Shared.ListPropertiesGetProperty(Shared.GetServiceInfoCentralAdministration(), name);
    }

    /// <summary>
    /// Only farm administrators save, and only with the security password; the first save sets it.
    /// </summary>
    internal static AppSaveSettingsResult Save(string securityPassword, params ValuesGroup<string, string>[] settings)
    {
      if (!SPFarm.Local.CurrentUserIsAdministrator())
        return AppSaveSettingsResult.AccessDenied;

      var storedPassword = Get("securityPassword");
      // An empty typed password always fails. While no password is stored yet, any non-empty one
      // passes and becomes the stored one; for example, typing "x" on the first save stores the
      // crypted form of "x". After that, the crypted form of the typed password must equal the
      // stored string exactly.
      if (string.IsNullOrEmpty(securityPassword) || (!string.IsNullOrEmpty(storedPassword) && storedPassword != Shared.ConvertToCryptedString(securityPassword)))
        return AppSaveSettingsResult.WrongPassword;

      var serviceInfo = Shared.GetServiceInfoCentralAdministration();
      // On later saves this writes back the same crypted value that just matched, so the password
      // only changes on the first save.
      Shared.ListPropertiesSetProperty(serviceInfo, "securityPassword", Shared.ConvertToCryptedString(securityPassword));
      // Each pair is written in the order given, with mVal1 as the property name and mVal2 as its
      // value. With no pairs, only the password is written.
      Array.ForEach(settings, it => Shared.ListPropertiesSetProperty(serviceInfo, it.mVal1, it.mVal2));
      return AppSaveSettingsResult.Success;
    }

    /// <summary>
    /// The mode given and the id parameter of this request, for the page redirected to.
    /// </summary>
    internal static string BuildQueryStr(HttpRequest request, string mode, string idParameterName)
    {
      // The mode and the id value are URL-encoded, but the parameter name is not. For example,
      // mode "edit", name "id" and a request with id "a b" end in "edit&id=a+b". A request without
      // that parameter gives an empty value, because UrlEncode of null gives null.
      return "?" + Consts.mPageQueryNameJalroVanMode + "=" + HttpUtility.UrlEncode(mode) + "&" + idParameterName + "=" + HttpUtility.UrlEncode(request.QueryString[idParameterName]);
    }

    internal static void ShowInfoMessage(Label lblMessage, bool isMessageInfo, string message)
    {
      // The CSS class decides how the label is styled: "info" for success messages and "error" for
      // everything else.
      lblMessage.CssClass = isMessageInfo ? "info" : "error";
      lblMessage.Text = message;
    }
  }

  public partial class Review
  {
    protected Label lblShortUrlsCount;
    protected Label lblShortUrlsMaximal;
    protected Label lblShortUrlsMode;

    private void InitializeStartValues()
    {
      // 0 and Consts.mShortUrlsMaximalDefault are passed as the values to use when a setting gives
      // none.
      lblShortUrlsCount.Text = Shared.ConvertStringToInt(ShortBrunnerSettings.Get("shortUrlsCount"), 0).ToString();
      lblShortUrlsMaximal.Text = Shared.ConvertStringToInt(ShortBrunnerSettings.Get("shortUrlsMaximal"), Consts.mShortUrlsMaximalDefault).ToString();
      // A setting that converts to true shows "To Maximum"; any other value shows "Unlimited".
      lblShortUrlsMode.Text = Shared.ConvertStringToBool(ShortBrunnerSettings.Get("isShortUrlsLimitToMaximal")) ? "To Maximum" : "Unlimited";
    }
  }

  /// <summary>
  /// Activates Short URLs for the site collection of the request: each activation counts one more
  /// Short URL, up to the maximum while the farm limits them.
  /// </summary>
  public partial class ActiveSite
  {
    protected Label lblSiteUrl;
    protected Label lblShortUrlsCount;
    protected Label lblMessage;
    protected HtmlInputPassword resultSecurityPassword;

    private void InitializeStartValues()
    {
      // This is the same URL that SaveAppSettings appends to activeSites.
      lblSiteUrl.Text = SPContext.Current.Site.Url;
      lblShortUrlsCount.Text = Shared.ConvertStringToInt(AppConfigGet("shortUrlsCount"), 0).ToString();
    }

    /// <summary>
    /// Checks the stored farm settings, not form input. Each of the two may be unset, but a present
    /// value must parse as an int of 0 or more. For example, "-3" or "abc" fails with a message
    /// that names the setting, and isMessageInfo stays false so the message shows as an error.
    /// </summary>
    private bool CheckSuccesFormValues(out bool isMessageInfo, out string message)
    {
      isMessageInfo = false;
      message = "";
      int value;
      foreach (var name in new[] { "shortUrlsCount", "shortUrlsMaximal" })
      {
        var setting = AppConfigGet(name);
        if (!string.IsNullOrEmpty(setting) && (!int.TryParse(setting, out value) || value < 0))
        {
          message = "The setting '" + name + "' is not a number of 0 or more. Please ask your system administrator to update the farm settings.";
          return false;
        }
      }
      return true;
    }

    private void ShowInfoMessage(bool isMessageInfo, string message)
    {
      ShortBrunnerSettings.ShowInfoMessage(lblMessage, isMessageInfo, message);
    }

    private string AppConfigGet(string name)
    {
      return ShortBrunnerSettings.Get(name);
    }

    private AppSaveSettingsResult SaveAppSettings(string securityPassword)
    {
      // RemoveEmptyEntries drops empty pieces, so a stored list with a trailing or doubled
      // delimiter yields only real URLs.
      var activeSites = Shared.ToString(AppConfigGet("activeSites")).Split(new[] { Shared.GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);
      // The current site URL is appended without checking whether it is already listed, so
      // activating the same site twice lists it twice. The count goes up by one from the stored
      // value: "4" becomes "5", and an unset count becomes "1".
      return ShortBrunnerSettings.Save(securityPassword,
        new ValuesGroup<string, string> { mVal1 = "activeSites", mVal2 = Shared.ArrayToString(activeSites.Concat(new[] { SPContext.Current.Site.Url }).ToArray(), Shared.GetDelimiter(1)) },
        new ValuesGroup<string, string> { mVal1 = "shortUrlsCount", mVal2 = (Shared.ConvertStringToInt(AppConfigGet("shortUrlsCount"), 0) + 1).ToString() });
    }

    /// <summary>
    /// Passes this page's Request so the id parameter is copied from the current query string.
    /// </summary>
    private string BuildQueryStr(string mode, string idParameterName)
    {
      return ShortBrunnerSettings.BuildQueryStr(Request, mode, idParameterName);
    }
  }

  /// <summary>
  /// The farm settings: the maximal number of Short URLs and whether it limits them.
  /// </summary>
  public partial class UpdateFarm
  {
    protected TextBox txtShortUrlsMaximal;
    protected CheckBox chkIsShortUrlsLimitToMaximal;
    protected Label lblMessage;
    protected HtmlInputPassword resultSecurityPassword;

    private void InitializeStartValues()
    {
      // Fills the controls only on the first request, so a postback keeps the user's edits for
      // SaveAppSettings to read.
      if (!IsPostBack)
      {
        txtShortUrlsMaximal.Text = Shared.ConvertStringToInt(AppConfigGet("shortUrlsMaximal"), Consts.mShortUrlsMaximalDefault).ToString();
        chkIsShortUrlsLimitToMaximal.Checked = Shared.ConvertStringToBool(AppConfigGet("isShortUrlsLimitToMaximal"));
      }
    }

    private bool CheckSuccesFormValues(out bool isMessageInfo, out string message)
    {
      isMessageInfo = false;
      message = "";
      int value;
      // "12" passes; "-1", "1.5" and an empty box fail.
      if (!int.TryParse(txtShortUrlsMaximal.Text, out value) || value < 0)
      {
        message = "The maximal number of Short URLs must be a number of 0 or more.";
        return false;
      }
      return true;
    }

    private void ShowInfoMessage(bool isMessageInfo, string message)
    {
      ShortBrunnerSettings.ShowInfoMessage(lblMessage, isMessageInfo, message);
    }

    private string AppConfigGet(string name)
    {
      return ShortBrunnerSettings.Get(name);
    }

    private AppSaveSettingsResult SaveAppSettings(string securityPassword)
    {
      // The textbox text is stored as typed, and the checkbox as "True" or "False" from
      // bool.ToString.
      return ShortBrunnerSettings.Save(securityPassword,
        new ValuesGroup<string, string> { mVal1 = "shortUrlsMaximal", mVal2 = txtShortUrlsMaximal.Text },
        new ValuesGroup<string, string> { mVal1 = "isShortUrlsLimitToMaximal", mVal2 = chkIsShortUrlsLimitToMaximal.Checked.ToString() });
    }

    private string BuildQueryStr(string mode, string idParameterName)
    {
      return ShortBrunnerSettings.BuildQueryStr(Request, mode, idParameterName);
    }
  }
}
