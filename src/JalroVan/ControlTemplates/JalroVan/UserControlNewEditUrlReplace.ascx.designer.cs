namespace JalroVan.ControlTemplates.JalroVan
{
    public partial class UserControlNewEditUrlReplace
    {
        protected global::System.Web.UI.WebControls.HiddenField hidStaticVariablesGuid;
        protected global::System.Web.UI.WebControls.HiddenField hidSiteAbsoluteUrl;
        protected global::System.Web.UI.WebControls.HiddenField hidSiteRelativeUrl;
        protected global::System.Web.UI.WebControls.HiddenField hidBtnCancelText;
        protected global::System.Web.UI.WebControls.Table tblWarning;
        protected global::System.Web.UI.WebControls.Label lblWarning;
        protected global::System.Web.UI.WebControls.Table tblMain;
        protected global::System.Web.UI.WebControls.TableRow tblRowDisp4;
        protected global::System.Web.UI.UserControl InputFormSection2;
        protected global::System.Web.UI.UserControl InputFormControl2;
        protected global::System.Web.UI.WebControls.Label lblListItemForm;
        protected global::System.Web.UI.UserControl InputFormControl7;
        protected global::System.Web.UI.WebControls.Label lblItemFormUrlDisp;
        protected global::System.Web.UI.WebControls.TableRow tblRowDisp1;
        protected global::System.Web.UI.UserControl InputFormSection5;
        protected global::System.Web.UI.UserControl InputFormControl6;
        protected global::System.Web.UI.WebControls.Label lblReplacedTo;
        protected global::System.Web.UI.WebControls.TableRow tblRowDisp2;
        protected global::System.Web.UI.UserControl InputFormSection3;
        protected global::System.Web.UI.UserControl InputFormControl3;
        protected global::System.Web.UI.WebControls.Label lblShortUrlDescription;
        protected global::System.Web.UI.WebControls.TableRow tblRowDisp3;
        protected global::System.Web.UI.UserControl InputFormSection1;
        protected global::System.Web.UI.UserControl InputFormControl1;
        protected global::System.Web.UI.WebControls.Panel pnlShortUrlFlash;
        protected global::System.Web.UI.WebControls.Label lblShortUrl2;
        protected global::System.Web.UI.WebControls.Panel pnlShortUrlNonFlashButton;
        protected global::System.Web.UI.WebControls.Label lblShortUrl;
        protected global::System.Web.UI.WebControls.Panel pnlShortUrlNonFlashSelecting;
        protected global::System.Web.UI.WebControls.TextBox txtShortUrl;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.TableRow tblRowNewEdit4;
        protected global::System.Web.UI.UserControl InputFormSection4;
        protected global::System.Web.UI.UserControl InputFormControl4;
        protected global::System.Web.UI.WebControls.DropDownList cmbListItemForm;
        protected global::System.Web.UI.WebControls.Label lblListItemFormError;
        protected global::System.Web.UI.UserControl InputFormControl5;
        protected global::System.Web.UI.WebControls.Label lblItemFormUrlEdit;
        protected global::System.Web.UI.WebControls.TableRow tblRowNewEdit1;
        protected global::System.Web.UI.WebControls.TextBox txtReplacedTo;
        protected global::System.Web.UI.WebControls.Label lblTxtReplacedToError;
        protected global::System.Web.UI.WebControls.TableRow tblRowNewEdit2;
        protected global::System.Web.UI.WebControls.TextBox txtShortUrlName;
        protected global::System.Web.UI.WebControls.Label lblTxtShortUrlNameError;
        protected global::System.Web.UI.WebControls.TableRow tblRowNewEdit3;
        protected global::System.Web.UI.WebControls.TextBox txtShortUrlDescription;
        protected global::System.Web.UI.WebControls.TableRow tblRowButtons;
        protected global::System.Web.UI.WebControls.Table tblUserInfo;
        protected global::System.Web.UI.WebControls.Table tblUserInfoCreated;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.Label lblCreatedAt;
        protected global::System.Web.UI.WebControls.Label Label10;
        protected global::System.Web.UI.WebControls.Panel pnlUserCreated;
        protected global::System.Web.UI.WebControls.Table tblUserInfoModified;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label lblModifiedAt;
        protected global::System.Web.UI.WebControls.Label Label13;
        protected global::System.Web.UI.WebControls.Panel pnlUserModified;
        protected global::System.Web.UI.WebControls.Label lblColumn1Width;
        protected global::System.Web.UI.WebControls.Table Table3;
        protected global::System.Web.UI.WebControls.Button btnSave;
    }
}
