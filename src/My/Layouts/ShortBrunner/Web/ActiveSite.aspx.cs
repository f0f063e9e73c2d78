/*
 * Applies only the theme stylesheet fix when loading and, unlike the other active-site page,
 * leaves the other web parts on the page visible.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace My.Layouts.ShortBrunner.Web
{
  public partial class ActiveSite : System.Web.UI.Page
  {
    #region Event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
      Shared.WebPartFixStyles(this, SPContext.Current.Web);
    }

    #endregion Event handlers
  }
}
