<%@ Page Language="C#" Inherits="My.Layouts.ShortBrunner.Active" %>
<html>
<head runat="server"><title>Short URLs</title></head>
<body>
    <form id="form1" runat="server">
        <p>Short URLs are active.</p>
    </form>
</body>
</html>
