/*
 * Creates a short link as a workflow step, storing it in the list of replaced URLs. Execute takes
 * the target either from UrlToReplace or, when ListId and ListItemId resolve to an item, from the
 * form named by ListForm. It loads the short-link settings, checks the input against names already
 * stored, adds one item and writes the result to ShortUrl. Each property reads and writes through
 * a DependencyProperty registered in the other half of the partial class. Execute catches its own
 * exceptions and logs them, and it returns Closed whether or not a link was made.
 */
#pragma warning disable 1591

using System.Linq;

namespace JalroVan
{
    public partial class JalroVanWorkflowAction : System.Workflow.Activities.SequenceActivity
    {
        /// <summary>
        /// The site context that mSPSite and mSPWeb read from, so it must be bound before Execute
        /// runs; the error logging in Execute also goes through it.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Category("User")]
        [System.ComponentModel.Description("The site context")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(__ContextProperty)));
            }
            set
            {
                this.SetValue(__ContextProperty, value);
            }
        }
        /// <summary>
        /// Marked Required, like __ListItem and __ActivationProperties, so workflow validation
        /// reports it when it is left unbound.
        /// </summary>
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public string __ListId
        {
            get
            {
                return ((string)(this.GetValue(__ListIdProperty)));
            }
            set
            {
                this.SetValue(__ListIdProperty, value);
            }
        }

        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public int __ListItem
        {
            get
            {
                return ((int)(this.GetValue(__ListItemProperty)));
            }
            set
            {
                this.SetValue(__ListItemProperty, value);
            }
        }

        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public Microsoft.SharePoint.Workflow.SPWorkflowActivationProperties __ActivationProperties
        {
            get
            {
                return ((Microsoft.SharePoint.Workflow.SPWorkflowActivationProperties)(this.GetValue(__ActivationPropertiesProperty)));
            }
            set
            {
                this.SetValue(__ActivationPropertiesProperty, value);
            }
        }

        /// <summary>
        /// Used as the target only when ListId/ListItemId do not resolve to an item; otherwise
        /// Execute replaces it with a form URL. It is registered with a default of "".
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Description("Url from which short url is to be created")]
        public string UrlToReplace
        {
            get
            {
                return ((string)(this.GetValue(UrlToReplaceProperty)));
            }
            set
            {
                this.SetValue(UrlToReplaceProperty, value);
            }
        }

        /// <summary>
        /// Compared by exact string equality with each form's title (mVal1); when no title matches,
        /// the target becomes null and the input check receives null.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Description("List form")]
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.Browsable(true)]
        public string ListForm
        {
            get
            {
                return ((string)(this.GetValue(ListFormProperty)));
            }
            set
            {
                this.SetValue(ListFormProperty, value);
            }
        }

        /// <summary>
        /// Passed as a string, together with ListItemId, to TryGetListAndItem; both default to "",
        /// and the item path is taken only when that call returns true.
        /// </summary>
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.Description("List id")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public string ListId
        {
            get
            {
                return ((string)(this.GetValue(ListIdProperty)));
            }
            set
            {
                this.SetValue(ListIdProperty, value);
            }
        }

        [System.ComponentModel.Description("List item id")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        public string ListItemId
        {
            get
            {
                return ((string)(this.GetValue(ListItemIdProperty)));
            }
            set
            {
                this.SetValue(ListItemIdProperty, value);
            }
        }

        /// <summary>
        /// Only the starting value: the input check can replace the name through its setter lambda.
        /// The stored item uses the replaced value, but this property is not written back.
        /// </summary>
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Description("Short url name")]
        [System.ComponentModel.Browsable(true)]
        public string ShortUrlName
        {
            get
            {
                return ((string)(this.GetValue(ShortUrlNameProperty)));
            }
            set
            {
                this.SetValue(ShortUrlNameProperty, value);
            }
        }

        /// <summary>
        /// Copied unchanged into the new list item; it is not checked like the name and URL.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Description("Short url description")]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        public string ShortUrlDescription
        {
            get
            {
                return ((string)(this.GetValue(ShortUrlDescriptionProperty)));
            }
            set
            {
                this.SetValue(ShortUrlDescriptionProperty, value);
            }
        }

        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Description("Short url")]
        [System.ComponentModel.Browsable(true)]
        public string ShortUrl
        {
            get
            {
                // This is the output of the step: Execute sets it once the short link is stored,
                // and it stays at its registered default of "" when the input is refused.
                return ((string)(this.GetValue(ShortUrlProperty)));
            }
            set
            {
                this.SetValue(ShortUrlProperty, value);
            }
        }

        private Microsoft.SharePoint.SPSite mSPSite
        {
            get
            {
                return this.__Context.Site;
            }
        }

        /// <summary>
        /// Each read sets AllowUnsafeUpdates on the context web before returning it, so SharePoint
        /// accepts updates made through it without a form digest; this includes the form lookups
        /// and logging in Execute.
        /// </summary>
        private Microsoft.SharePoint.SPWeb mSPWeb
        {
            get
            {
                Microsoft.SharePoint.SPWeb spWeb = this.__Context.Web;
                spWeb.AllowUnsafeUpdates = true;
                return spWeb;
            }
        }

        /// <summary>
        /// InitializeComponent adds the cancellation and fault-handler child activities and names
        /// the activity.
        /// </summary>
        public JalroVanWorkflowAction()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates a short link in the Central Administration list, as the short-link form does,
        /// for UrlToReplace or for the ListForm form of the list item ListId/ListItemId, and sets
        /// ShortUrl. Input the form would refuse leaves ShortUrl empty and stores nothing.
        /// </summary>
        protected override System.Workflow.ComponentModel.ActivityExecutionStatus Execute(System.Workflow.ComponentModel.ActivityExecutionContext executionContext)
        {
            try
            {
                string urlToReplace = this.UrlToReplace;
                // These stay "" for a plain URL, so the stored item then has empty list and item
                // references.
                string urlToReplaceListGuid = "";
                string urlToReplaceListItemId = "";

                Microsoft.SharePoint.SPList spList;
                Microsoft.SharePoint.SPListItem spListItem;
                // Returns false, leaving the plain UrlToReplace in use, when the list or item
                // cannot be found from these strings.
                bool isUrlFromListItem = ControlTemplates.JalroVan.UserControlNewEditUrlReplace.TryGetListAndItem(this.ListId, this.ListItemId, out spList, out spListItem);
                // Each entry of mListItemForms is a factory called with the web, list and item.
                // FirstOrDefault stops at the first title match, so later factories are not
                // invoked after a match.
                if (isUrlFromListItem)
                {
                    // The chosen form is found by its title, as the form's drop-down shows it.
                    urlToReplace = ControlTemplates.JalroVan.UserControlNewEditUrlReplace.mListItemForms
                        .Select(it => it(this.mSPWeb, spList, spListItem))
                        .Where(it => it.mVal1 == this.ListForm)
                        .Select(it => it.mVal2)
                        .FirstOrDefault();
                    // Recorded so the stored link keeps the list GUID and item ID it was built
                    // from, not just the resolved URL.
                    urlToReplaceListGuid = spList.ID.ToString();
                    urlToReplaceListItemId = spListItem.ID.ToString();
                }

                // Without Central Administration service info, or when the URL-replacement
                // settings read fails, nothing is stored, ShortUrl keeps "", and an error is
                // logged.
                My.SPSServiceInfo serviceInfoCentralAdministration = My.Shared.GetServiceInfoCentralAdministration();
                Microsoft.SharePoint.Administration.SPWebApplication spWebApplication;
                Microsoft.SharePoint.SPSite spSiteForShortUrl;
                string urlPrefix;
                if (serviceInfoCentralAdministration == null ||
                    !My.Shared.SettingsUrlReplacementGet(Microsoft.SharePoint.Administration.SPFarm.Local, serviceInfoCentralAdministration, out spWebApplication, out spSiteForShortUrl, out urlPrefix))
                {
                    My.Shared.LogOSWriteError("Url replacement settings not set.", this.mSPWeb, null);
                    return System.Workflow.ComponentModel.ActivityExecutionStatus.Closed;
                }

                // The replaced-urls list is the one with the short url name column.
                My.SPSList spsList = new My.SPSWeb(serviceInfoCentralAdministration).Lists
                    .Where(it => it.mFieldTypes != null && it.mFieldTypes.ContainsKey(My.Consts.ListReplacedUrls.mColumnShortUrlName))
                    .FirstOrDefault();
                // If no list has that column, spsList is null and reading Items throws; the catch
                // below then logs the exception. The names are converted to strings so the check
                // can test a name for duplicates.
                string[] existedShortUrlNames = spsList.Items.Select(it => My.Shared.ToString(it[My.Consts.ListReplacedUrls.mColumnShortUrlName])).ToArray();

                string shortUrlName = this.ShortUrlName;
                // Starts empty so that ShortUrl is left at "" unless the check succeeds.
                string shortUrl = "";
                string lblListItemFormErrorText, lblTxtReplacedToErrorText, lblTxtShortUrlNameErrorText;
                // The lambdas capture the local shortUrlName. The GetShortUrl lambda reads it when
                // it is called, so it builds the URL from any name the check set through the
                // setter just before. The check writes the result into shortUrl through the third
                // lambda.
                if (ControlTemplates.JalroVan.UserControlNewEditUrlReplace.CheckInputAndGenerateNameAndShortUrl(isUrlFromListItem, urlToReplace, existedShortUrlNames,
                    () => shortUrlName, it => shortUrlName = it, it => shortUrl = it, () => My.Shared.GetShortUrl(spSiteForShortUrl, urlPrefix, shortUrlName),
                    out lblListItemFormErrorText, out lblTxtReplacedToErrorText, out lblTxtShortUrlNameErrorText))
                {
                    // Adds exactly one item, recording the current user's name alongside the name,
                    // URL, list references and description.
                    spsList.Items.AddRange(new[] { ControlTemplates.JalroVan.UserControlNewEditUrlReplace.LoadToSpListItem(shortUrlName, urlToReplace,
                        urlToReplaceListGuid, urlToReplaceListItemId, this.ShortUrlDescription, this.mSPWeb.CurrentUser.Name) });
                    // Set only after the item has been added, so a failed add leaves the output at
                    // "".
                    this.ShortUrl = shortUrl;
                }
                else
                {
                    // The log entry joins the URL and name error texts that the check produced.
                    My.Shared.LogOSWriteError("Short url not created: " + lblTxtReplacedToErrorText + lblTxtShortUrlNameErrorText, this.mSPWeb, null);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including a null settings list or a failed add, ends here; it is
                // logged with the exception, and ShortUrl is left as it was.
                My.Shared.LogOSWriteError("Error during workflow action.", this.mSPWeb, ex);
            }
            return System.Workflow.ComponentModel.ActivityExecutionStatus.Closed;
        }
    }
}

#pragma warning restore 1591
