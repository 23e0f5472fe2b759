namespace BELRETIA.WinService.AutoBackUpService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConnStringInfo", Namespace="http://schemas.datacontract.org/2004/07/BELRETIA.WebServices")]
    [System.SerializableAttribute()]
    public partial class ConnStringInfo : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Data.SqlClient.SqlConnectionStringBuilder ConnStringField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Data.SqlClient.SqlConnectionStringBuilder ConnString {
            get {
                return this.ConnStringField;
            }
            set {
                if ((object.ReferenceEquals(this.ConnStringField, value) != true)) {
                    this.ConnStringField = value;
                    this.RaisePropertyChanged("ConnString");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <summary>
    /// 注意: 如果更改此处的接口名称“IWCFService”，也必须更新 App.config 中对 "IWCFService" 的引用。
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="AutoBackUpService.IWCFService")]
    public interface IWCFService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/DoWork", ReplyAction="http://tempuri.org/IWCFService/DoWorkResponse")]
        void DoWork();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/ShowBackUpTaskNotifyIcon", ReplyAction="http://tempuri.org/IWCFService/ShowBackUpTaskNotifyIconResponse")]
        void ShowBackUpTaskNotifyIcon(int category, bool result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/RefereshBackUpRecords", ReplyAction="http://tempuri.org/IWCFService/RefereshBackUpRecordsResponse")]
        void RefereshBackUpRecords();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/ShowPlusTaskNotifyIcon", ReplyAction="http://tempuri.org/IWCFService/ShowPlusTaskNotifyIconResponse")]
        void ShowPlusTaskNotifyIcon(int category);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/CheckClientState", ReplyAction="http://tempuri.org/IWCFService/CheckClientStateResponse")]
        bool CheckClientState();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/PlayBackUpFailSound", ReplyAction="http://tempuri.org/IWCFService/PlayBackUpFailSoundResponse")]
        void PlayBackUpFailSound();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFService/GetConnstring", ReplyAction="http://tempuri.org/IWCFService/GetConnstringResponse")]
        string GetConnstring();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IWCFServiceChannel : BELRETIA.WinService.AutoBackUpService.IWCFService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class WCFServiceClient : System.ServiceModel.ClientBase<BELRETIA.WinService.AutoBackUpService.IWCFService>, BELRETIA.WinService.AutoBackUpService.IWCFService {
        
        public WCFServiceClient() {
        }
        
        public WCFServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public WCFServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WCFServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WCFServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void DoWork() {
            base.Channel.DoWork();
        }
        
        public void ShowBackUpTaskNotifyIcon(int category, bool result) {
            base.Channel.ShowBackUpTaskNotifyIcon(category, result);
        }
        
        public void RefereshBackUpRecords() {
            base.Channel.RefereshBackUpRecords();
        }
        
        public void ShowPlusTaskNotifyIcon(int category) {
            base.Channel.ShowPlusTaskNotifyIcon(category);
        }
        
        public bool CheckClientState() {
            return base.Channel.CheckClientState();
        }
        
        public void PlayBackUpFailSound() {
            base.Channel.PlayBackUpFailSound();
        }
        
        public string GetConnstring() {
            return base.Channel.GetConnstring();
        }
    }
}
