/*
 * Code-behind for a layouts page whose load handler does nothing; its page markup drives it.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using My;

namespace JalroVan.Layouts.JalroVan
{
    public class PageNewEditUrlReplace : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
