namespace My {
    
    
    /// <remarks/>
    public enum WebServiceReference {
        
        /// <remarks/>
        RemoteCaller,
    }
}
