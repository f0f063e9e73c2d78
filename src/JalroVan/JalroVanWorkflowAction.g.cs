namespace JalroVan
{
    public partial class JalroVanWorkflowAction
    {
        #region Designer generated code

        [System.CodeDom.Compiler.GeneratedCodeAttribute("", "")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            this.faultHandlersActivity1 = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.cancellationHandlerActivity1 = new System.Workflow.ComponentModel.CancellationHandlerActivity();
            // 
            // faultHandlersActivity1
            // 
            this.faultHandlersActivity1.Name = "faultHandlersActivity1";
            // 
            // cancellationHandlerActivity1
            // 
            this.cancellationHandlerActivity1.Name = "cancellationHandlerActivity1";
            // 
            // JalroVanWorkflowAction
            // 
            this.Activities.Add(this.cancellationHandlerActivity1);
            this.Activities.Add(this.faultHandlersActivity1);
            this.Name = "JalroVanWorkflowAction";
            this.CanModifyActivities = false;

        }

        #endregion

        private System.Workflow.ComponentModel.FaultHandlersActivity faultHandlersActivity1;

        private System.Workflow.ComponentModel.CancellationHandlerActivity cancellationHandlerActivity1;

        public static System.Workflow.ComponentModel.DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(JalroVan.JalroVanWorkflowAction));

        public static System.Workflow.ComponentModel.DependencyProperty __ListIdProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__ListId", typeof(string), typeof(JalroVan.JalroVanWorkflowAction));

        public static System.Workflow.ComponentModel.DependencyProperty __ListItemProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__ListItem", typeof(int), typeof(JalroVan.JalroVanWorkflowAction));

        public static System.Workflow.ComponentModel.DependencyProperty __ActivationPropertiesProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__ActivationProperties", typeof(Microsoft.SharePoint.Workflow.SPWorkflowActivationProperties), typeof(JalroVan.JalroVanWorkflowAction));

        public static System.Workflow.ComponentModel.DependencyProperty UrlToReplaceProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UrlToReplace", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));

        public static System.Workflow.ComponentModel.DependencyProperty ListFormProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListForm", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));

        public static System.Workflow.ComponentModel.DependencyProperty ListIdProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListId", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));

        public static System.Workflow.ComponentModel.DependencyProperty ListItemIdProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListItemId", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));

        public static System.Workflow.ComponentModel.DependencyProperty ShortUrlNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ShortUrlName", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));

        public static System.Workflow.ComponentModel.DependencyProperty ShortUrlDescriptionProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ShortUrlDescription", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));

        public static System.Workflow.ComponentModel.DependencyProperty ShortUrlProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ShortUrl", typeof(string), typeof(JalroVan.JalroVanWorkflowAction), new System.Workflow.ComponentModel.PropertyMetadata(""));
    }
}
