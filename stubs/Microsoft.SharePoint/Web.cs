// Stand-in for SharePoint 2010's web layer (utilities, layouts pages, web parts, field controls)
// and its workflow types. Workflows are not run by this stand-in: no web, list or item has any
// workflow or association, and the host runs the workflow action itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        CheckUrl = 1,
        Trusted = 2,
        RelativeToLayoutsPage = 4,
        UseSource = 8,
        DoNotEndResponse = 32,
        Static = 64,
    }

    public static class SPUtility
    {
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }
    }

    public static class ThmxTheme
    {
        /// <summary>
        /// No theme is applied to any web here.
        /// </summary>
        public static string GetThemeUrlForWeb(SPWeb web)
        {
            return null;
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page
    {
    }

    public enum SPControlMode
    {
        Invalid = 0,
        Display = 1,
        Edit = 2,
        New = 3,
    }

    /// <summary>
    /// The user field control; it renders the user's name from the field value.
    /// </summary>
    public class UserField : Control
    {
        public SPControlMode ControlMode { get; set; }
        public Guid ListId { get; set; }
        public int ItemId { get; set; }
        public string FieldName { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            var value = SPContext.Current.Web.Lists[ListId].Items.GetItemById(ItemId)[FieldName] as string;
            writer.WriteEncodedText(value == null ? "" : value.Substring(value.IndexOf(";#") + 2));
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public string Qualifier { get { return ClientID; } }

        /// <summary>
        /// Mono's WebPart leaves this unimplemented, and rendering the part reads it.
        /// </summary>
        public override System.Web.UI.WebControls.ContentDirection Direction { get; set; }
    }

    /// <summary>
    /// Mono's System.Web has no WebPartManager: this one is a plain control whose web parts are
    /// its child controls.
    /// </summary>
    public class SPWebPartManager : Control
    {
        public IEnumerable<System.Web.UI.WebControls.WebParts.WebPart> WebParts
        {
            get { return Controls.OfType<System.Web.UI.WebControls.WebParts.WebPart>().ToArray(); }
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public sealed class SPWorkflowTemplate
    {
        public string Name { get; private set; }
    }

    public sealed class SPWorkflowAssociation
    {
        public Guid Id { get; private set; }
        public Guid BaseId { get; private set; }
        public string Name { get; private set; }
        public bool AllowManual { get; private set; }
        public bool Enabled { get; private set; }
        public bool GloballyEnabled { get; private set; }
        public SPWorkflowTemplate BaseTemplate { get; private set; }
    }

    public sealed class SPWorkflowAssociationCollection : List<SPWorkflowAssociation>
    {
    }

    public sealed class SPWorkflow
    {
        public Guid AssociationId { get; private set; }
        public Guid InstanceId { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPList ParentList { get; private set; }
    }

    public sealed class SPWorkflowCollection : List<SPWorkflow>
    {
    }

    public sealed class SPWorkflowManager : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class SPWorkflowActivationProperties
    {
    }
}

namespace Microsoft.SharePoint.WorkflowActions
{
    /// <summary>
    /// The site and web a workflow runs in, as the workflow engine binds them.
    /// </summary>
    public sealed class WorkflowContext
    {
        public WorkflowContext(SPSite site, SPWeb web)
        {
            Site = site;
            Web = web;
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }
}
