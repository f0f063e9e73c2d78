<%@ Page Language="C#" Inherits="My.Layouts.ShortBrunner.UpdateFarm" %>
<html>
<head runat="server"><title>Short URLs</title></head>
<body>
    <form id="form1" runat="server">
        <p>Maximal number of Short URLs: <asp:TextBox ID="txtShortUrlsMaximal" runat="server" /></p>
        <p><asp:CheckBox ID="chkIsShortUrlsLimitToMaximal" runat="server" Text="Limit Short URLs to the maximum" /></p>
        <p>Security password: <input type="password" id="resultSecurityPassword" runat="server" /></p>
        <p><asp:Button ID="btnSubmit" runat="server" Text="Update" OnClick="form1_Submit" /></p>
        <p><asp:Label ID="lblMessage" runat="server" /></p>
    </form>
</body>
</html>
