/*
 * Runs the shared theme stylesheet fix when the page loads; if the page sits inside a web part,
 * every other web part on that page is hidden.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace My.Layouts.ShortBrunner
{
  public partial class Active : System.Web.UI.Page
  {
    #region Event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
      Shared.WebPartFixStylesAndHide(this, SPContext.Current.Web);
    }

    #endregion Event handlers
  }
}
