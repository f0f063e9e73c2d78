<%@ Page Language="C#" Inherits="My.Layouts.ShortBrunner.Web.ActiveSite" %>
<html>
<head runat="server"><title>Short URLs</title></head>
<body>
    <form id="form1" runat="server">
        <p>Short URLs are active on this site.</p>
    </form>
</body>
</html>
