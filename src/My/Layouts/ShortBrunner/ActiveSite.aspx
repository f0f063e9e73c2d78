<%@ Page Language="C#" Inherits="My.Layouts.ShortBrunner.ActiveSite" %>
<html>
<head runat="server"><title>Short URLs</title></head>
<body>
    <form id="form1" runat="server">
        <p>Site: <asp:Label ID="lblSiteUrl" runat="server" /></p>
        <p>Short URLs created: <asp:Label ID="lblShortUrlsCount" runat="server" /></p>
        <p>Security password: <input type="password" id="resultSecurityPassword" runat="server" /></p>
        <p><asp:Button ID="btnSubmit" runat="server" Text="Activate" OnClick="form1_Submit" /></p>
        <p><asp:Label ID="lblMessage" runat="server" /></p>
    </form>
</body>
</html>
