using System.Web.UI;
using System.Web.UI.WebControls;

namespace JalroVan.ControlTemplates.JalroVan {

    public partial class UserControlSettings {
        protected Table tblWarning;
        protected Label lblWarning;
        protected Table Table1;
        protected Button btnViewListReplacedUrls;
        protected UserControl InputFormControl7;
        protected CheckBox chkConsiderTheClicks;
        protected UserControl InputFormSection1;
        protected UserControl InputFormControl1;
        protected DropDownList cmbWebApplication;
        protected Label lblCmbWebApplicationError;
        protected UserControl InputFormControl2;
        protected DropDownList cmbSite;
        protected Label lblCmbSiteError;
        protected UserControl InputFormControl3;
        protected TextBox txtUrlPrefix;
        protected Label lblTxtUrlPrefixError;
        protected UserControl InputFormControl4;
        protected Label lblStatus;
        protected Label lblStatusError;
        protected UserControl InputFormControl5;
        protected Label lblRequiredFullCount;
        protected Label lblInstalledFullCount;
        protected Label lblInstalledTrialCount;
        protected UserControl InputFormControl6;
        protected TextBox txtLicenses;
        protected UserControl ButtonSection1;
        protected Button btnSave;
        protected Button btnCancel;
    }
}
