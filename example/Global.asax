<%@ Application Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<script runat="server">
    // The host's part: features activated as an administrator does after deploying the solution.
    void Application_Start(object sender, EventArgs e)
    {
        SPSecurity.RunWithElevatedPrivileges(() =>
        {
            var contentWebApplication = SPWebService.ContentService.WebApplications.First();
            contentWebApplication.Features.Add(My.Consts.mFeatureWebApplicationGuid);
            foreach (var spSite in contentWebApplication.Sites)
            {
                spSite.Features.Add(My.Consts.mFeatureSiteGuid);
                spSite.RootWeb.Features.Add(My.Consts.mFeatureWebGuid);
            }
            new SPSite(SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri).RootWeb.Features.Add(My.Consts.mFeatureWebGuid);
        });
    }
</script>
