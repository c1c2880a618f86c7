namespace MelraToTablet.BoomerangService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ServiceSoapClient : System.ServiceModel.ClientBase<ServiceSoap>, ServiceSoap {
        
        private System.ServiceModel.ClientBase<ServiceSoap>.BeginOperationDelegate onBeginSubmitBoomFileDelegate;
        
        private System.ServiceModel.ClientBase<ServiceSoap>.EndOperationDelegate onEndSubmitBoomFileDelegate;
        
        private System.Threading.SendOrPostCallback onSubmitBoomFileCompletedDelegate;
        
		public ServiceSoapClient() {
        }
        
        public ServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public event System.EventHandler<SubmitBoomFileCompletedEventArgs> SubmitBoomFileCompleted;
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        SubmitBoomFileResponse ServiceSoap.SubmitBoomFile(SubmitBoomFileRequest request) {
            return base.Channel.SubmitBoomFile(request);
        }
        
        public ErrorCodes SubmitBoomFile(string boomFileContents) {
            SubmitBoomFileRequest inValue = new SubmitBoomFileRequest();
            inValue.Body = new SubmitBoomFileRequestBody();
            inValue.Body.boomFileContents = boomFileContents;
            SubmitBoomFileResponse retVal = ((ServiceSoap)(this)).SubmitBoomFile(inValue);
            return retVal.Body.SubmitBoomFileResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ServiceSoap.BeginSubmitBoomFile(SubmitBoomFileRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSubmitBoomFile(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSubmitBoomFile(string boomFileContents, System.AsyncCallback callback, object asyncState) {
            SubmitBoomFileRequest inValue = new SubmitBoomFileRequest();
            inValue.Body = new SubmitBoomFileRequestBody();
            inValue.Body.boomFileContents = boomFileContents;
            return ((ServiceSoap)(this)).BeginSubmitBoomFile(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        SubmitBoomFileResponse ServiceSoap.EndSubmitBoomFile(System.IAsyncResult result) {
            return base.Channel.EndSubmitBoomFile(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public ErrorCodes EndSubmitBoomFile(System.IAsyncResult result) {
            SubmitBoomFileResponse retVal = ((ServiceSoap)(this)).EndSubmitBoomFile(result);
            return retVal.Body.SubmitBoomFileResult;
        }
        
        private System.IAsyncResult OnBeginSubmitBoomFile(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string boomFileContents = ((string)(inValues[0]));
            return this.BeginSubmitBoomFile(boomFileContents, callback, asyncState);
        }
        
        private object[] OnEndSubmitBoomFile(System.IAsyncResult result) {
            ErrorCodes retVal = this.EndSubmitBoomFile(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSubmitBoomFileCompleted(object state) {
            if ((this.SubmitBoomFileCompleted != null)) {
                System.ServiceModel.ClientBase<ServiceSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ServiceSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.SubmitBoomFileCompleted(this, new SubmitBoomFileCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SubmitBoomFileAsync(string boomFileContents) {
            this.SubmitBoomFileAsync(boomFileContents, null);
        }
        
        public void SubmitBoomFileAsync(string boomFileContents, object userState) {
            if ((this.onBeginSubmitBoomFileDelegate == null)) {
                this.onBeginSubmitBoomFileDelegate = new System.ServiceModel.ClientBase<ServiceSoap>.BeginOperationDelegate(this.OnBeginSubmitBoomFile);
            }
            if ((this.onEndSubmitBoomFileDelegate == null)) {
                this.onEndSubmitBoomFileDelegate = new System.ServiceModel.ClientBase<ServiceSoap>.EndOperationDelegate(this.OnEndSubmitBoomFile);
            }
            if ((this.onSubmitBoomFileCompletedDelegate == null)) {
                this.onSubmitBoomFileCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSubmitBoomFileCompleted);
            }
            base.InvokeAsync(this.onBeginSubmitBoomFileDelegate, new object[] {
                        boomFileContents}, this.onEndSubmitBoomFileDelegate, this.onSubmitBoomFileCompletedDelegate, userState);
        }
    }
}
