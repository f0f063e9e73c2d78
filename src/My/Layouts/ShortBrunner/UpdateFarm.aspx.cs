/*
 * Farm settings page. On load it applies the theme styles but does not hide other web parts, then
 * fills in its starting values. Submitting validates the form and saves the settings with the
 * security password. On success it redirects to Default.aspx and carries the mode query value
 * along.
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
  public partial class UpdateFarm : System.Web.UI.Page
  {
    #region Event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
      Shared.WebPartFixStyles(this, SPContext.Current.Web);

      InitializeStartValues();
    }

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

      // Nothing is saved unless validation passed; the typed password goes to the save, and its
      // result selects a redirect or an error message.
      var resultSaving = SaveAppSettings(resultSecurityPassword.Value);
      if (resultSaving == AppSaveSettingsResult.Success)
        Response.Redirect("Default.aspx" + BuildQueryStr(Request.QueryString[Consts.mPageQueryNameJalroVanMode], Consts.mPageQueryNameJalroVanId));
      else
      {
        string messageValidated;
        // Access denial gets its own message; any other failed result is shown as an incorrect
        // password.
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
