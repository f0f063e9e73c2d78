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

    void Application_BeginRequest(object sender, EventArgs e)
    {
        // Mono's Response.End in a module's BeginRequest at times goes on with the request after
        // a redirect; IIS ends it, as the module's redirect expects.
        if (Response.IsRequestBeingRedirected)
        {
            CompleteRequest();
            return;
        }
        // SharePoint serves a list's forms as web part pages: the pages in /_listforms
        // (ListForm.aspx under each form's name) stand for them, for any list.
        var listForm = System.Text.RegularExpressions.Regex.Match(Request.Path, "^/Lists/[^/]+/(NewForm|EditForm|DispForm)\\.aspx$");
        if (listForm.Success)
        {
            Context.RewritePath("~/_listforms/" + listForm.Groups[1].Value + ".aspx", "", Request.QueryString.ToString());
        }
    }
</script>
