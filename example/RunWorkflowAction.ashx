<%@ WebHandler Language="C#" Class="RunWorkflowAction" %>
using System.Reflection;
using System.Web;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;

// The host's part for the workflow step: as SharePoint's workflow engine does, it binds the step's
// inputs (here from the query string) and a WorkflowContext of the request's site and web, runs
// the step and answers its output ShortUrl.
public class RunWorkflowAction : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var action = new JalroVan.JalroVanWorkflowAction();
        action.__Context = new WorkflowContext(SPContext.Current.Site, SPContext.Current.Web);
        foreach (var name in new[] { "UrlToReplace", "ListId", "ListItemId", "ListForm", "ShortUrlName", "ShortUrlDescription" })
        {
            if (context.Request.QueryString[name] != null)
                typeof(JalroVan.JalroVanWorkflowAction).GetProperty(name).SetValue(action, context.Request.QueryString[name], null);
        }
        typeof(Activity).GetMethod("Execute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(action, new object[] { new ActivityExecutionContext() });
        context.Response.Write(action.ShortUrl);
    }
}
