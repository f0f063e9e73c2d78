<%@ Control Language="C#" Inherits="JalroVan.ControlTemplates.JalroVan.UserControlSettings" %>
<asp:Label ID="lblWarning" runat="server" />
<p><asp:Button ID="btnViewListReplacedUrls" runat="server" Text="View short links" OnClick="btnViewListReplacedUrls_OnClick" /></p>
<p>Web application:
    <asp:DropDownList ID="cmbWebApplication" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbWebApplication_SelectedIndexChanged" />
    <asp:Label ID="lblCmbWebApplicationError" runat="server" /></p>
<p>Site:
    <asp:DropDownList ID="cmbSite" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbSite_SelectedIndexChanged" />
    <asp:Label ID="lblCmbSiteError" runat="server" /></p>
<p>Url prefix:
    <asp:TextBox ID="txtUrlPrefix" runat="server" />
    <asp:Label ID="lblTxtUrlPrefixError" runat="server" /></p>
<p><asp:CheckBox ID="chkConsiderTheClicks" runat="server" Text="Count the clicks" /></p>
<p>Status: <asp:Label ID="lblStatus" runat="server" /><asp:Label ID="lblStatusError" runat="server" /></p>
<p>Required full licenses: <asp:Label ID="lblRequiredFullCount" runat="server" />,
    installed full licenses: <asp:Label ID="lblInstalledFullCount" runat="server" />,
    installed trial licenses: <asp:Label ID="lblInstalledTrialCount" runat="server" /></p>
<p>License keys:<br /><asp:TextBox ID="txtLicenses" runat="server" TextMode="MultiLine" /></p>
<p><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
    <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" /></p>
