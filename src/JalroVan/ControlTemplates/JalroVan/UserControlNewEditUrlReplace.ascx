<%@ Control Language="C#" Inherits="JalroVan.ControlTemplates.JalroVan.UserControlNewEditUrlReplace" %>
<asp:HiddenField ID="hidStaticVariablesGuid" runat="server" />
<asp:HiddenField ID="hidSiteAbsoluteUrl" runat="server" />
<asp:HiddenField ID="hidSiteRelativeUrl" runat="server" />
<asp:HiddenField ID="hidBtnCancelText" runat="server" />
<asp:Label ID="lblWarning" runat="server" />
<asp:Table ID="tblMain" runat="server">
    <asp:TableRow ID="tblRowDisp4" runat="server"><asp:TableCell>List item form</asp:TableCell><asp:TableCell>
        <asp:Label ID="lblListItemForm" runat="server" /> <asp:Label ID="lblItemFormUrlDisp" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowDisp1" runat="server"><asp:TableCell>Url to replace</asp:TableCell><asp:TableCell>
        <asp:Label ID="lblReplacedTo" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowDisp2" runat="server"><asp:TableCell>Description</asp:TableCell><asp:TableCell>
        <asp:Label ID="lblShortUrlDescription" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowDisp3" runat="server"><asp:TableCell>Short url</asp:TableCell><asp:TableCell>
        <asp:Label ID="lblShortUrl2" runat="server" /> <asp:Label ID="lblShortUrl" runat="server" /> <asp:TextBox ID="txtShortUrl" runat="server" ReadOnly="true" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowNewEdit4" runat="server"><asp:TableCell>List item form</asp:TableCell><asp:TableCell>
        <asp:DropDownList ID="cmbListItemForm" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbListItemForm_SelectedIndexChanged" />
        <asp:Label ID="lblListItemFormError" runat="server" /> <asp:Label ID="lblItemFormUrlEdit" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowNewEdit1" runat="server"><asp:TableCell>Url to replace</asp:TableCell><asp:TableCell>
        <asp:TextBox ID="txtReplacedTo" runat="server" /> <asp:Label ID="lblTxtReplacedToError" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowNewEdit2" runat="server"><asp:TableCell>Short url name</asp:TableCell><asp:TableCell>
        <asp:TextBox ID="txtShortUrlName" runat="server" /> <asp:Label ID="lblTxtShortUrlNameError" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow ID="tblRowNewEdit3" runat="server"><asp:TableCell>Description</asp:TableCell><asp:TableCell>
        <asp:TextBox ID="txtShortUrlDescription" runat="server" TextMode="MultiLine" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Table ID="tblUserInfo" runat="server">
    <asp:TableRow runat="server"><asp:TableCell>Created at <asp:Label ID="lblCreatedAt" runat="server" /> by <asp:Panel ID="pnlUserCreated" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow runat="server"><asp:TableCell>Last modified at <asp:Label ID="lblModifiedAt" runat="server" /> by <asp:Panel ID="pnlUserModified" runat="server" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
