<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="JalroVan" Namespace="JalroVan.WebParts.JalroVan" Assembly="JalroVan" %>
<%-- The web part page SharePoint serves as a list's new, edit and display form; Global.asax maps
     /Lists/<list>/NewForm.aspx, EditForm.aspx and DispForm.aspx to it. --%>
<script runat="server">
    // Post back to the list form's own address, not to this page's.
    void Page_Load(object sender, EventArgs e)
    {
        form1.Action = Request.RawUrl;
    }
</script>
<html>
<head runat="server"><title>List form</title></head>
<body>
    <form id="form1" runat="server">
        <WebPartPages:SPWebPartManager ID="SPWebPartManager1" runat="server">
            <JalroVan:JalroVan ID="JalroVanWebPart" runat="server" />
        </WebPartPages:SPWebPartManager>
    </form>
</body>
</html>
