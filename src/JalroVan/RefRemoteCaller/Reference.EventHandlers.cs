namespace JalroVan.RefRemoteCaller {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void CallFunctionCompletedEventHandler(object sender, CallFunctionCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void CheckAccessCompletedEventHandler(object sender, CheckAccessCompletedEventArgs e);
}
