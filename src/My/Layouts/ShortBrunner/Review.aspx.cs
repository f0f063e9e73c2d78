/*
 * Applies the theme styles, hides the other web parts on the page and then loads the page's
 * starting values.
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
  public partial class Review : System.Web.UI.Page
  {
    #region Event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
      Shared.WebPartFixStylesAndHide(this, SPContext.Current.Web);

      InitializeStartValues();
    }

    #endregion Event handlers
  }
}
