/*
 * Code-behind for a layouts settings page whose Page_Load is empty, so nothing runs on load.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using My;
using Microsoft.SharePoint;

namespace JalroVan.Layouts.JalroVan
{
    public class PageSettings : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
