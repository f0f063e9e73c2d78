#pragma warning disable 1591

namespace JalroVan
{
    public partial class JalroVanWorkflowAction : System.Workflow.Activities.SequenceActivity
    {
        /// <summary>
        /// The workflow host binds this at run time, and the site and web helpers below both read
        /// through it.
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
        /// Required validation makes the designer reject the step until this is bound. It is
        /// registered without default metadata, so an unbound read can return null, unlike the
        /// optional strings below.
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
                // This unboxes the stored value straight to int, so the bound value must be an
                // int, not a string or null.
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

        [System.ComponentModel.Browsable(true)]
        [System.Workflow.ComponentModel.Compiler.ValidationOptionAttribute(System.Workflow.ComponentModel.Compiler.ValidationOption.Optional)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Description("Url from which short url is to be created")]
        public string UrlToReplace
        {
            get
            {
                // UrlToReplace and the other optional strings are registered with an empty-string
                // default, so they read as "" rather than null until bound.
                return ((string)(this.GetValue(UrlToReplaceProperty)));
            }
            set
            {
                this.SetValue(UrlToReplaceProperty, value);
            }
        }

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

        /// <summary>
        /// The item id is held as a string, unlike the int __ListItem, so it is never parsed or
        /// checked here.
        /// </summary>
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
                // This is the output of the step. Since Execute closes at once, it stays at its
                // registered default of "" unless something else sets it.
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
                // This needs __Context to be bound before use, or the property access throws.
                return this.__Context.Site;
            }
        }

        private Microsoft.SharePoint.SPWeb mSPWeb
        {
            get
            {
                // The web comes from the workflow context rather than being opened here, so this
                // property does not dispose it.
                Microsoft.SharePoint.SPWeb spWeb = this.__Context.Web;
                // Every caller that takes the web through this property gets it with unsafe
                // updates already switched on, so GET-time writes are not refused by the request
                // validation check.
                spWeb.AllowUnsafeUpdates = true;
                return spWeb;
            }
        }

        public JalroVanWorkflowAction()
        {
            // This adds the cancellation and fault handler activities and locks the activity tree
            // by setting CanModifyActivities back to false, so children must be added inside that
            // method.
            InitializeComponent();
        }

        /// <summary>
        /// Returning Closed ends the step as soon as it starts, without scheduling any child
        /// activity, so ShortUrl keeps whatever value it already held.
        /// </summary>
        protected override System.Workflow.ComponentModel.ActivityExecutionStatus Execute(System.Workflow.ComponentModel.ActivityExecutionContext executionContext)
        {
            return System.Workflow.ComponentModel.ActivityExecutionStatus.Closed;
        }
    }
}

#pragma warning restore 1591
