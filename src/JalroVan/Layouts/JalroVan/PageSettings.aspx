<%@ Page Language="C#" Inherits="JalroVan.Layouts.JalroVan.PageSettings" %>
<%@ Register TagPrefix="JalroVan" TagName="UserControlSettings" Src="~/_CONTROLTEMPLATES/JalroVan/UserControlSettings.ascx" %>
<html>
<head runat="server"><title>Short URL settings</title></head>
<body>
    <form id="form1" runat="server">
        <JalroVan:UserControlSettings ID="UserControlSettings1" runat="server" />
    </form>
</body>
</html>
