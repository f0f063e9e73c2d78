using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace JalroVan.WebParts.JalroVan {
    [ToolboxItemAttribute(false)]
    public class JalroVan : Microsoft.SharePoint.WebPartPages.WebPart {
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        protected override void CreateChildControls() {
            base.CreateChildControls();
            // The path is application-relative, so the user control must be deployed under
            // _CONTROLTEMPLATES/JalroVan or LoadControl throws.
            Controls.Add(Page.LoadControl(@"~/_CONTROLTEMPLATES/JalroVan/UserControlNewEditUrlReplace.ascx"));
        }
    }
}
