<%@ Page Language="C#" Inherits="JalroVan.Layouts.JalroVan.PageNewEditUrlReplace" %>
<%@ Register TagPrefix="JalroVan" TagName="UserControlNewEditUrlReplace" Src="~/_CONTROLTEMPLATES/JalroVan/UserControlNewEditUrlReplace.ascx" %>
<html>
<head runat="server"><title>Short URL</title></head>
<body>
    <form id="form1" runat="server">
        <JalroVan:UserControlNewEditUrlReplace ID="UserControlNewEditUrlReplace1" runat="server" />
    </form>
</body>
</html>
