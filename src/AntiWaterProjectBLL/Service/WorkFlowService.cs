namespace PrideNex.LORDERO {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="WorkFlowServiceSoapBinding", Namespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
    public class WorkFlowServiceService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback startWorkFlowOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkSSOTokenByUserCodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkSSOTokenOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkSSOTokenXmlOperationCompleted;
        
        private System.Threading.SendOrPostCallback startSimpleWorkFlowOperationCompleted;
        
        private System.Threading.SendOrPostCallback FinishWorkFlowOperationCompleted;
        
        private System.Threading.SendOrPostCallback FinishWorkFlowStepOperationCompleted;
        
        private System.Threading.SendOrPostCallback getRsfPortalViewOperationCompleted;
        
        private System.Threading.SendOrPostCallback getTaskPortalViewOperationCompleted;
        
        private System.Threading.SendOrPostCallback setAnalogWorkFlowOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkloginOperationCompleted;
        
        private System.Threading.SendOrPostCallback getExtAccountToOAUserIdOperationCompleted;
        
        private System.Threading.SendOrPostCallback createSSOTokenOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public WorkFlowServiceService() {
            this.Url = global::PrideNex.Properties.Settings.Default.PrideNex_LORDERO_WorkFlowServiceService;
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
        
        public event startWorkFlowCompletedEventHandler startWorkFlowCompleted;
        
        public event checkSSOTokenByUserCodeCompletedEventHandler checkSSOTokenByUserCodeCompleted;
        
        public event checkSSOTokenCompletedEventHandler checkSSOTokenCompleted;
        
        public event checkSSOTokenXmlCompletedEventHandler checkSSOTokenXmlCompleted;
        
        public event startSimpleWorkFlowCompletedEventHandler startSimpleWorkFlowCompleted;
        
        public event FinishWorkFlowCompletedEventHandler FinishWorkFlowCompleted;
        
        public event FinishWorkFlowStepCompletedEventHandler FinishWorkFlowStepCompleted;
        
        public event getRsfPortalViewCompletedEventHandler getRsfPortalViewCompleted;
        
        public event getTaskPortalViewCompletedEventHandler getTaskPortalViewCompleted;
        
        public event setAnalogWorkFlowCompletedEventHandler setAnalogWorkFlowCompleted;
        
        public event checkloginCompletedEventHandler checkloginCompleted;
        
        public event getExtAccountToOAUserIdCompletedEventHandler getExtAccountToOAUserIdCompleted;
        
        public event createSSOTokenCompletedEventHandler createSSOTokenCompleted;

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("startWorkFlowReturn")]
        public string startWorkFlow(int map_id, string user_id, string dataXml) {
            object[] results = this.Invoke("startWorkFlow", new object[] {
                        map_id,
                        user_id,
                        dataXml});
            return ((string)(results[0]));
        }

        public void startWorkFlowAsync(int map_id, string user_id, string dataXml) {
            this.startWorkFlowAsync(map_id, user_id, dataXml, null);
        }

        public void startWorkFlowAsync(int map_id, string user_id, string dataXml, object userState) {
            if ((this.startWorkFlowOperationCompleted == null)) {
                this.startWorkFlowOperationCompleted = new System.Threading.SendOrPostCallback(this.OnstartWorkFlowOperationCompleted);
            }
            this.InvokeAsync("startWorkFlow", new object[] {
                        map_id,
                        user_id,
                        dataXml}, this.startWorkFlowOperationCompleted, userState);
        }

        private void OnstartWorkFlowOperationCompleted(object arg) {
            if ((this.startWorkFlowCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.startWorkFlowCompleted(this, new startWorkFlowCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("checkSSOTokenByUserCodeReturn")]
        public string checkSSOTokenByUserCode(string token, string user_code) {
            object[] results = this.Invoke("checkSSOTokenByUserCode", new object[] {
                        token,
                        user_code});
            return ((string)(results[0]));
        }

        public void checkSSOTokenByUserCodeAsync(string token, string user_code) {
            this.checkSSOTokenByUserCodeAsync(token, user_code, null);
        }

        public void checkSSOTokenByUserCodeAsync(string token, string user_code, object userState) {
            if ((this.checkSSOTokenByUserCodeOperationCompleted == null)) {
                this.checkSSOTokenByUserCodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckSSOTokenByUserCodeOperationCompleted);
            }
            this.InvokeAsync("checkSSOTokenByUserCode", new object[] {
                        token,
                        user_code}, this.checkSSOTokenByUserCodeOperationCompleted, userState);
        }

        private void OncheckSSOTokenByUserCodeOperationCompleted(object arg) {
            if ((this.checkSSOTokenByUserCodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkSSOTokenByUserCodeCompleted(this, new checkSSOTokenByUserCodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("checkSSOTokenReturn")]
        public string checkSSOToken(string token, string user_id) {
            object[] results = this.Invoke("checkSSOToken", new object[] {
                        token,
                        user_id});
            return ((string)(results[0]));
        }

        public void checkSSOTokenAsync(string token, string user_id) {
            this.checkSSOTokenAsync(token, user_id, null);
        }

        public void checkSSOTokenAsync(string token, string user_id, object userState) {
            if ((this.checkSSOTokenOperationCompleted == null)) {
                this.checkSSOTokenOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckSSOTokenOperationCompleted);
            }
            this.InvokeAsync("checkSSOToken", new object[] {
                        token,
                        user_id}, this.checkSSOTokenOperationCompleted, userState);
        }

        private void OncheckSSOTokenOperationCompleted(object arg) {
            if ((this.checkSSOTokenCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkSSOTokenCompleted(this, new checkSSOTokenCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("checkSSOTokenXmlReturn")]
        public string checkSSOTokenXml(string token, string user_id) {
            object[] results = this.Invoke("checkSSOTokenXml", new object[] {
                        token,
                        user_id});
            return ((string)(results[0]));
        }

        public void checkSSOTokenXmlAsync(string token, string user_id) {
            this.checkSSOTokenXmlAsync(token, user_id, null);
        }

        public void checkSSOTokenXmlAsync(string token, string user_id, object userState) {
            if ((this.checkSSOTokenXmlOperationCompleted == null)) {
                this.checkSSOTokenXmlOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckSSOTokenXmlOperationCompleted);
            }
            this.InvokeAsync("checkSSOTokenXml", new object[] {
                        token,
                        user_id}, this.checkSSOTokenXmlOperationCompleted, userState);
        }

        private void OncheckSSOTokenXmlOperationCompleted(object arg) {
            if ((this.checkSSOTokenXmlCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkSSOTokenXmlCompleted(this, new checkSSOTokenXmlCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("startSimpleWorkFlowReturn")]
        public string startSimpleWorkFlow(int priority_id, string workflow_name, string create_user_id, int ori_task_id, int ori_request_id, string process_template_flag, string step_name, int assignee_req_id, string assignee_name, string assignee_type) {
            object[] results = this.Invoke("startSimpleWorkFlow", new object[] {
                        priority_id,
                        workflow_name,
                        create_user_id,
                        ori_task_id,
                        ori_request_id,
                        process_template_flag,
                        step_name,
                        assignee_req_id,
                        assignee_name,
                        assignee_type});
            return ((string)(results[0]));
        }

        public void startSimpleWorkFlowAsync(int priority_id, string workflow_name, string create_user_id, int ori_task_id, int ori_request_id, string process_template_flag, string step_name, int assignee_req_id, string assignee_name, string assignee_type) {
            this.startSimpleWorkFlowAsync(priority_id, workflow_name, create_user_id, ori_task_id, ori_request_id, process_template_flag, step_name, assignee_req_id, assignee_name, assignee_type, null);
        }

        public void startSimpleWorkFlowAsync(int priority_id, string workflow_name, string create_user_id, int ori_task_id, int ori_request_id, string process_template_flag, string step_name, int assignee_req_id, string assignee_name, string assignee_type, object userState) {
            if ((this.startSimpleWorkFlowOperationCompleted == null)) {
                this.startSimpleWorkFlowOperationCompleted = new System.Threading.SendOrPostCallback(this.OnstartSimpleWorkFlowOperationCompleted);
            }
            this.InvokeAsync("startSimpleWorkFlow", new object[] {
                        priority_id,
                        workflow_name,
                        create_user_id,
                        ori_task_id,
                        ori_request_id,
                        process_template_flag,
                        step_name,
                        assignee_req_id,
                        assignee_name,
                        assignee_type}, this.startSimpleWorkFlowOperationCompleted, userState);
        }

        private void OnstartSimpleWorkFlowOperationCompleted(object arg) {
            if ((this.startSimpleWorkFlowCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.startSimpleWorkFlowCompleted(this, new startSimpleWorkFlowCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("FinishWorkFlowReturn")]
        public string FinishWorkFlow(int ori_request_id, string process_template_flag) {
            object[] results = this.Invoke("FinishWorkFlow", new object[] {
                        ori_request_id,
                        process_template_flag});
            return ((string)(results[0]));
        }

        public void FinishWorkFlowAsync(int ori_request_id, string process_template_flag) {
            this.FinishWorkFlowAsync(ori_request_id, process_template_flag, null);
        }

        public void FinishWorkFlowAsync(int ori_request_id, string process_template_flag, object userState) {
            if ((this.FinishWorkFlowOperationCompleted == null)) {
                this.FinishWorkFlowOperationCompleted = new System.Threading.SendOrPostCallback(this.OnFinishWorkFlowOperationCompleted);
            }
            this.InvokeAsync("FinishWorkFlow", new object[] {
                        ori_request_id,
                        process_template_flag}, this.FinishWorkFlowOperationCompleted, userState);
        }

        private void OnFinishWorkFlowOperationCompleted(object arg) {
            if ((this.FinishWorkFlowCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.FinishWorkFlowCompleted(this, new FinishWorkFlowCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("FinishWorkFlowStepReturn")]
        public string FinishWorkFlowStep(int ori_task_id, int ori_request_id, string process_template_flag) {
            object[] results = this.Invoke("FinishWorkFlowStep", new object[] {
                        ori_task_id,
                        ori_request_id,
                        process_template_flag});
            return ((string)(results[0]));
        }

        public void FinishWorkFlowStepAsync(int ori_task_id, int ori_request_id, string process_template_flag) {
            this.FinishWorkFlowStepAsync(ori_task_id, ori_request_id, process_template_flag, null);
        }

        public void FinishWorkFlowStepAsync(int ori_task_id, int ori_request_id, string process_template_flag, object userState) {
            if ((this.FinishWorkFlowStepOperationCompleted == null)) {
                this.FinishWorkFlowStepOperationCompleted = new System.Threading.SendOrPostCallback(this.OnFinishWorkFlowStepOperationCompleted);
            }
            this.InvokeAsync("FinishWorkFlowStep", new object[] {
                        ori_task_id,
                        ori_request_id,
                        process_template_flag}, this.FinishWorkFlowStepOperationCompleted, userState);
        }

        private void OnFinishWorkFlowStepOperationCompleted(object arg) {
            if ((this.FinishWorkFlowStepCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.FinishWorkFlowStepCompleted(this, new FinishWorkFlowStepCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("getRsfPortalViewReturn")]
        public string getRsfPortalView(string user_id, string category, int num_of_items) {
            object[] results = this.Invoke("getRsfPortalView", new object[] {
                        user_id,
                        category,
                        num_of_items});
            return ((string)(results[0]));
        }

        public void getRsfPortalViewAsync(string user_id, string category, int num_of_items) {
            this.getRsfPortalViewAsync(user_id, category, num_of_items, null);
        }

        public void getRsfPortalViewAsync(string user_id, string category, int num_of_items, object userState) {
            if ((this.getRsfPortalViewOperationCompleted == null)) {
                this.getRsfPortalViewOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetRsfPortalViewOperationCompleted);
            }
            this.InvokeAsync("getRsfPortalView", new object[] {
                        user_id,
                        category,
                        num_of_items}, this.getRsfPortalViewOperationCompleted, userState);
        }

        private void OngetRsfPortalViewOperationCompleted(object arg) {
            if ((this.getRsfPortalViewCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getRsfPortalViewCompleted(this, new getRsfPortalViewCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("getTaskPortalViewReturn")]
        public string getTaskPortalView(string user_id, int num_of_items) {
            object[] results = this.Invoke("getTaskPortalView", new object[] {
                        user_id,
                        num_of_items});
            return ((string)(results[0]));
        }

        public void getTaskPortalViewAsync(string user_id, int num_of_items) {
            this.getTaskPortalViewAsync(user_id, num_of_items, null);
        }

        public void getTaskPortalViewAsync(string user_id, int num_of_items, object userState) {
            if ((this.getTaskPortalViewOperationCompleted == null)) {
                this.getTaskPortalViewOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetTaskPortalViewOperationCompleted);
            }
            this.InvokeAsync("getTaskPortalView", new object[] {
                        user_id,
                        num_of_items}, this.getTaskPortalViewOperationCompleted, userState);
        }

        private void OngetTaskPortalViewOperationCompleted(object arg) {
            if ((this.getTaskPortalViewCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getTaskPortalViewCompleted(this, new getTaskPortalViewCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("setAnalogWorkFlowReturn")]
        public string setAnalogWorkFlow(string xml) {
            object[] results = this.Invoke("setAnalogWorkFlow", new object[] {
                        xml});
            return ((string)(results[0]));
        }

        public void setAnalogWorkFlowAsync(string xml) {
            this.setAnalogWorkFlowAsync(xml, null);
        }

        public void setAnalogWorkFlowAsync(string xml, object userState) {
            if ((this.setAnalogWorkFlowOperationCompleted == null)) {
                this.setAnalogWorkFlowOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsetAnalogWorkFlowOperationCompleted);
            }
            this.InvokeAsync("setAnalogWorkFlow", new object[] {
                        xml}, this.setAnalogWorkFlowOperationCompleted, userState);
        }

        private void OnsetAnalogWorkFlowOperationCompleted(object arg) {
            if ((this.setAnalogWorkFlowCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.setAnalogWorkFlowCompleted(this, new setAnalogWorkFlowCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("checkloginReturn")]
        public string checklogin(string user, string pwd) {
            object[] results = this.Invoke("checklogin", new object[] {
                        user,
                        pwd});
            return ((string)(results[0]));
        }

        public void checkloginAsync(string user, string pwd) {
            this.checkloginAsync(user, pwd, null);
        }

        public void checkloginAsync(string user, string pwd, object userState) {
            if ((this.checkloginOperationCompleted == null)) {
                this.checkloginOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckloginOperationCompleted);
            }
            this.InvokeAsync("checklogin", new object[] {
                        user,
                        pwd}, this.checkloginOperationCompleted, userState);
        }

        private void OncheckloginOperationCompleted(object arg) {
            if ((this.checkloginCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkloginCompleted(this, new checkloginCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("getExtAccountToOAUserIdReturn")]
        public string getExtAccountToOAUserId(string ExtAccount, string type) {
            object[] results = this.Invoke("getExtAccountToOAUserId", new object[] {
                        ExtAccount,
                        type});
            return ((string)(results[0]));
        }

        public void getExtAccountToOAUserIdAsync(string ExtAccount, string type) {
            this.getExtAccountToOAUserIdAsync(ExtAccount, type, null);
        }

        public void getExtAccountToOAUserIdAsync(string ExtAccount, string type, object userState) {
            if ((this.getExtAccountToOAUserIdOperationCompleted == null)) {
                this.getExtAccountToOAUserIdOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetExtAccountToOAUserIdOperationCompleted);
            }
            this.InvokeAsync("getExtAccountToOAUserId", new object[] {
                        ExtAccount,
                        type}, this.getExtAccountToOAUserIdOperationCompleted, userState);
        }

        private void OngetExtAccountToOAUserIdOperationCompleted(object arg) {
            if ((this.getExtAccountToOAUserIdCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getExtAccountToOAUserIdCompleted(this, new getExtAccountToOAUserIdCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://DefaultNamespace", ResponseNamespace="http://203.0.113.10:6060/axis/WorkFlowService.jws")]
        [return: System.Xml.Serialization.SoapElementAttribute("createSSOTokenReturn")]
        public string createSSOToken(string user, string app_key) {
            object[] results = this.Invoke("createSSOToken", new object[] {
                        user,
                        app_key});
            return ((string)(results[0]));
        }

        public void createSSOTokenAsync(string user, string app_key) {
            this.createSSOTokenAsync(user, app_key, null);
        }

        public void createSSOTokenAsync(string user, string app_key, object userState) {
            if ((this.createSSOTokenOperationCompleted == null)) {
                this.createSSOTokenOperationCompleted = new System.Threading.SendOrPostCallback(this.OncreateSSOTokenOperationCompleted);
            }
            this.InvokeAsync("createSSOToken", new object[] {
                        user,
                        app_key}, this.createSSOTokenOperationCompleted, userState);
        }

        private void OncreateSSOTokenOperationCompleted(object arg) {
            if ((this.createSSOTokenCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.createSSOTokenCompleted(this, new createSSOTokenCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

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
