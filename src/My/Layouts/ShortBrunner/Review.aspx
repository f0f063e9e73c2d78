<%@ Page Language="C#" Inherits="My.Layouts.ShortBrunner.Review" %>
<html>
<head runat="server"><title>Short URLs</title></head>
<body>
    <form id="form1" runat="server">
        <p>Short URLs created: <asp:Label ID="lblShortUrlsCount" runat="server" /></p>
        <p>Maximal number of Short URLs: <asp:Label ID="lblShortUrlsMaximal" runat="server" /></p>
        <p>Limitation of Short URLs mode: <asp:Label ID="lblShortUrlsMode" runat="server" /></p>
    </form>
</body>
</html>
