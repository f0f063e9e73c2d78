namespace JalroVan.RefRemoteCaller {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="RemoteCallerSoap", Namespace="http://www.harepoint.com/shorturl")]
    public class RemoteCaller : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback CallFunctionOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckAccessOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public RemoteCaller() {
            this.Url = "http://devhost.example:34630/_layouts/JalroVan/RemoteCaller.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event CallFunctionCompletedEventHandler CallFunctionCompleted;
        
        /// <remarks/>
        public event CheckAccessCompletedEventHandler CheckAccessCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.harepoint.com/shorturl/CallFunction", RequestNamespace="http://www.harepoint.com/shorturl", ResponseNamespace="http://www.harepoint.com/shorturl", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] CallFunction(System.Guid siteGuid, System.Guid webGuid, string functionName, string[] parameters) {
            object[] results = this.Invoke("CallFunction", new object[] {
                        siteGuid,
                        webGuid,
                        functionName,
                        parameters});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public void CallFunctionAsync(System.Guid siteGuid, System.Guid webGuid, string functionName, string[] parameters) {
            this.CallFunctionAsync(siteGuid, webGuid, functionName, parameters, null);
        }
        
        /// <remarks/>
        public void CallFunctionAsync(System.Guid siteGuid, System.Guid webGuid, string functionName, string[] parameters, object userState) {
            if ((this.CallFunctionOperationCompleted == null)) {
                this.CallFunctionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCallFunctionOperationCompleted);
            }
            this.InvokeAsync("CallFunction", new object[] {
                        siteGuid,
                        webGuid,
                        functionName,
                        parameters}, this.CallFunctionOperationCompleted, userState);
        }
        
        private void OnCallFunctionOperationCompleted(object arg) {
            if ((this.CallFunctionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CallFunctionCompleted(this, new CallFunctionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.harepoint.com/shorturl/CheckAccess", RequestNamespace="http://www.harepoint.com/shorturl", ResponseNamespace="http://www.harepoint.com/shorturl", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckAccess() {
            object[] results = this.Invoke("CheckAccess", new object[0]);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void CheckAccessAsync() {
            this.CheckAccessAsync(null);
        }
        
        /// <remarks/>
        public void CheckAccessAsync(object userState) {
            if ((this.CheckAccessOperationCompleted == null)) {
                this.CheckAccessOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckAccessOperationCompleted);
            }
            this.InvokeAsync("CheckAccess", new object[0], this.CheckAccessOperationCompleted, userState);
        }
        
        private void OnCheckAccessOperationCompleted(object arg) {
            if ((this.CheckAccessCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckAccessCompleted(this, new CheckAccessCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
