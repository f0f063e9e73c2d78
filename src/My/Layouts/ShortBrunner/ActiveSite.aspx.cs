/*
 * Settings page that applies the theme styles and hides sibling web parts on load, then fills in
 * its starting values. On submit, the form values are validated first. The current count of short
 * URLs is then checked against the configured maximum. After that, the settings are saved with the
 * security password the user typed. Success redirects to default.aspx and keeps the mode query
 * value. Any failure shows a message on the same page instead.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace My.Layouts.ShortBrunner
{
  public partial class ActiveSite : System.Web.UI.Page
  {
    #region Event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
      Shared.WebPartFixStylesAndHide(this, SPContext.Current.Web);

      InitializeStartValues();
    }

    /// <summary>
    /// Every failure path returns early after showing a message, so settings are saved only when
    /// validation, the quota check and the password check all pass.
    /// </summary>
    protected void form1_Submit(object sender, EventArgs e)
    {
      bool isMessageInfo;
      string message;

      var isSuccessOf = CheckSuccesFormValues(out isMessageInfo, out message);
      if (!isSuccessOf)
      {
        ShowInfoMessage(isMessageInfo, message);
        return;
      }

      int shortUrlsCount;
      var shortUrlsCountString = AppConfigGet("shortUrlsCount"); //should be already validated with CheckSuccesFormValues
      // A count that is missing, not numeric or negative is treated as 0, so a broken setting
      // never blocks creation by itself.
      if (!int.TryParse(shortUrlsCountString, out shortUrlsCount) || shortUrlsCount < 0)
        shortUrlsCount = 0;

      var shortUrlsMaximal = Shared.ConvertStringToInt(AppConfigGet("shortUrlsMaximal"), Consts.mShortUrlsMaximalDefault); //should be already validated with CheckSuccesFormValues
      var isShortUrlsLimitToMaximal = Shared.ConvertStringToBool(AppConfigGet("isShortUrlsLimitToMaximal"));

      // The quota blocks only when limiting is switched on: with a count of 10 and a maximum of 10
      // the save stops here, but with limiting off any count passes.
      if (isShortUrlsLimitToMaximal && (shortUrlsCount >= shortUrlsMaximal))
      {
        ShowInfoMessage(true, string.Format("Number of already created Short URLs already equals to maximum number of available Short URLs configured by your system administrator. Please contact your system administrator to know status of the ShortBrunner product and/or to get a new/another license for it if applicable. Current limitation of Short URLs mode is '{0}'.", isShortUrlsLimitToMaximal ? "To Maximum" : "Unlimited"));
        return;
      }

      // The password typed into the form is passed with the save, and the returned result decides
      // between redirecting and showing a message.
      var resultSaving = SaveAppSettings(resultSecurityPassword.Value);
      if (resultSaving == AppSaveSettingsResult.Success)
        Response.Redirect("default.aspx" + BuildQueryStr(Request.QueryString[Consts.mPageQueryNameJalroVanMode], Consts.mPageQueryNameJalroVanId));
      else
      {
        string messageValidated;
        // Only AccessDenied gets the rights message; every other non-success result is reported as
        // a wrong security password.
        switch (resultSaving)
        {
          case AppSaveSettingsResult.AccessDenied:
            messageValidated = "This page can be accessed only by Short URLs Administrators. Please ask your Short URLs or Microsoft SharePoint administrator to get required rights.";
            break;
          default:
            messageValidated = "Security password is not correct, please check it and try again.";
            break;
        }
        ShowInfoMessage(true, messageValidated);
      }
    }

    #endregion Event handlers
  }
}
