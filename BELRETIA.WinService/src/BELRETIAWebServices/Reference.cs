namespace BELRETIA.WinService.BELRETIAWebServices {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="MP_UserBELRETIA", Namespace="http://schemas.datacontract.org/2004/07/BELRETIA.WebServices")]
    [System.SerializableAttribute()]
    public partial class MP_UserBELRETIA : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int AutoBackUpField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int BackUpRuleField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid BackUpTaskIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime BackUpTimeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> CreatedDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CreatedUserField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DBStateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid IDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsDeletedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LocalIPField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NickNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int NotifyBackUpFailField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Data.SqlClient.SqlConnectionStringBuilder ReConnectStringField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TimeSpanField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int UpdateCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> UpdatedDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UpdatedUserField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> UsedDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UserIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<bool> BELRETIAPlusStateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<bool> BELRETIARunStateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool BELRETIAStateField;
        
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
        public int AutoBackUp {
            get {
                return this.AutoBackUpField;
            }
            set {
                if ((this.AutoBackUpField.Equals(value) != true)) {
                    this.AutoBackUpField = value;
                    this.RaisePropertyChanged("AutoBackUp");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int BackUpRule {
            get {
                return this.BackUpRuleField;
            }
            set {
                if ((this.BackUpRuleField.Equals(value) != true)) {
                    this.BackUpRuleField = value;
                    this.RaisePropertyChanged("BackUpRule");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid BackUpTaskID {
            get {
                return this.BackUpTaskIDField;
            }
            set {
                if ((this.BackUpTaskIDField.Equals(value) != true)) {
                    this.BackUpTaskIDField = value;
                    this.RaisePropertyChanged("BackUpTaskID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime BackUpTime {
            get {
                return this.BackUpTimeField;
            }
            set {
                if ((this.BackUpTimeField.Equals(value) != true)) {
                    this.BackUpTimeField = value;
                    this.RaisePropertyChanged("BackUpTime");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> CreatedDate {
            get {
                return this.CreatedDateField;
            }
            set {
                if ((this.CreatedDateField.Equals(value) != true)) {
                    this.CreatedDateField = value;
                    this.RaisePropertyChanged("CreatedDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CreatedUser {
            get {
                return this.CreatedUserField;
            }
            set {
                if ((object.ReferenceEquals(this.CreatedUserField, value) != true)) {
                    this.CreatedUserField = value;
                    this.RaisePropertyChanged("CreatedUser");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DBState {
            get {
                return this.DBStateField;
            }
            set {
                if ((this.DBStateField.Equals(value) != true)) {
                    this.DBStateField = value;
                    this.RaisePropertyChanged("DBState");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid ID {
            get {
                return this.IDField;
            }
            set {
                if ((this.IDField.Equals(value) != true)) {
                    this.IDField = value;
                    this.RaisePropertyChanged("ID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsDeleted {
            get {
                return this.IsDeletedField;
            }
            set {
                if ((this.IsDeletedField.Equals(value) != true)) {
                    this.IsDeletedField = value;
                    this.RaisePropertyChanged("IsDeleted");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LocalIP {
            get {
                return this.LocalIPField;
            }
            set {
                if ((object.ReferenceEquals(this.LocalIPField, value) != true)) {
                    this.LocalIPField = value;
                    this.RaisePropertyChanged("LocalIP");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NickName {
            get {
                return this.NickNameField;
            }
            set {
                if ((object.ReferenceEquals(this.NickNameField, value) != true)) {
                    this.NickNameField = value;
                    this.RaisePropertyChanged("NickName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NotifyBackUpFail {
            get {
                return this.NotifyBackUpFailField;
            }
            set {
                if ((this.NotifyBackUpFailField.Equals(value) != true)) {
                    this.NotifyBackUpFailField = value;
                    this.RaisePropertyChanged("NotifyBackUpFail");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Data.SqlClient.SqlConnectionStringBuilder ReConnectString {
            get {
                return this.ReConnectStringField;
            }
            set {
                if ((object.ReferenceEquals(this.ReConnectStringField, value) != true)) {
                    this.ReConnectStringField = value;
                    this.RaisePropertyChanged("ReConnectString");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TimeSpan {
            get {
                return this.TimeSpanField;
            }
            set {
                if ((this.TimeSpanField.Equals(value) != true)) {
                    this.TimeSpanField = value;
                    this.RaisePropertyChanged("TimeSpan");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int UpdateCount {
            get {
                return this.UpdateCountField;
            }
            set {
                if ((this.UpdateCountField.Equals(value) != true)) {
                    this.UpdateCountField = value;
                    this.RaisePropertyChanged("UpdateCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> UpdatedDate {
            get {
                return this.UpdatedDateField;
            }
            set {
                if ((this.UpdatedDateField.Equals(value) != true)) {
                    this.UpdatedDateField = value;
                    this.RaisePropertyChanged("UpdatedDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UpdatedUser {
            get {
                return this.UpdatedUserField;
            }
            set {
                if ((object.ReferenceEquals(this.UpdatedUserField, value) != true)) {
                    this.UpdatedUserField = value;
                    this.RaisePropertyChanged("UpdatedUser");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> UsedDate {
            get {
                return this.UsedDateField;
            }
            set {
                if ((this.UsedDateField.Equals(value) != true)) {
                    this.UsedDateField = value;
                    this.RaisePropertyChanged("UsedDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserID {
            get {
                return this.UserIDField;
            }
            set {
                if ((object.ReferenceEquals(this.UserIDField, value) != true)) {
                    this.UserIDField = value;
                    this.RaisePropertyChanged("UserID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> BELRETIAPlusState {
            get {
                return this.BELRETIAPlusStateField;
            }
            set {
                if ((this.BELRETIAPlusStateField.Equals(value) != true)) {
                    this.BELRETIAPlusStateField = value;
                    this.RaisePropertyChanged("BELRETIAPlusState");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> BELRETIARunState {
            get {
                return this.BELRETIARunStateField;
            }
            set {
                if ((this.BELRETIARunStateField.Equals(value) != true)) {
                    this.BELRETIARunStateField = value;
                    this.RaisePropertyChanged("BELRETIARunState");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool BELRETIAState {
            get {
                return this.BELRETIAStateField;
            }
            set {
                if ((this.BELRETIAStateField.Equals(value) != true)) {
                    this.BELRETIAStateField = value;
                    this.RaisePropertyChanged("BELRETIAState");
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
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BELRETIAVersionInfo", Namespace="http://schemas.datacontract.org/2004/07/BELRETIA.WebServices")]
    [System.SerializableAttribute()]
    public partial class BELRETIAVersionInfo : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsEffectiveField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NewVersionMemoField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NewVersionNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ResourceUriField;
        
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
        public bool IsEffective {
            get {
                return this.IsEffectiveField;
            }
            set {
                if ((this.IsEffectiveField.Equals(value) != true)) {
                    this.IsEffectiveField = value;
                    this.RaisePropertyChanged("IsEffective");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NewVersionMemo {
            get {
                return this.NewVersionMemoField;
            }
            set {
                if ((object.ReferenceEquals(this.NewVersionMemoField, value) != true)) {
                    this.NewVersionMemoField = value;
                    this.RaisePropertyChanged("NewVersionMemo");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NewVersionName {
            get {
                return this.NewVersionNameField;
            }
            set {
                if ((object.ReferenceEquals(this.NewVersionNameField, value) != true)) {
                    this.NewVersionNameField = value;
                    this.RaisePropertyChanged("NewVersionName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ResourceUri {
            get {
                return this.ResourceUriField;
            }
            set {
                if ((object.ReferenceEquals(this.ResourceUriField, value) != true)) {
                    this.ResourceUriField = value;
                    this.RaisePropertyChanged("ResourceUri");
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
    /// 注意: 如果更改此处的接口名称“IZYTService”，也必须更新 Web.config 中对 "IZYTService" 的引用。
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="BELRETIAWebServices.IZYTService")]
    public interface IZYTService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/DoWork", ReplyAction="http://tempuri.org/IZYTService/DoWorkResponse")]
        void DoWork();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/GetBELRETIAVersionInfo", ReplyAction="http://tempuri.org/IZYTService/GetBELRETIAVersionInfoResponse")]
        BELRETIA.WinService.BELRETIAWebServices.BELRETIAVersionInfo GetBELRETIAVersionInfo();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/GetBELRETIABindState", ReplyAction="http://tempuri.org/IZYTService/GetBELRETIABindStateResponse")]
        BELRETIA.WinService.BELRETIAWebServices.MP_UserBELRETIA GetBELRETIABindState(string sn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIAOnLineMessage", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIAOnLineMessageResponse")]
        bool SendBELRETIAOnLineMessage(string sn, string ip);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIAStopMessage", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIAStopMessageResponse")]
        bool SendBELRETIAStopMessage(string sn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIARunStateMessage", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIARunStateMessageResponse")]
        bool SendBELRETIARunStateMessage(string sn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIAStartStateMessage", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIAStartStateMessageResponse")]
        bool SendBELRETIAStartStateMessage(string sn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIABackUpFailMessage", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIABackUpFailMessageResponse")]
        bool SendBELRETIABackUpFailMessage(string msg, string sn, string dbname, string failcause);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIABackUpOkMessage", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIABackUpOkMessageResponse")]
        bool SendBELRETIABackUpOkMessage(string msg, string state, string sn, string dbname);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SetUpdateCount", ReplyAction="http://tempuri.org/IZYTService/SetUpdateCountResponse")]
        void SetUpdateCount(string sn, string ip);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendNextBackUpTime", ReplyAction="http://tempuri.org/IZYTService/SendNextBackUpTimeResponse")]
        void SendNextBackUpTime(string sn, int rule, System.DateTime clientbackuptime, int timespan, int state, System.Guid code, string sqlversion, string zytversion, string dbname);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/UpdateNextBackUpTime", ReplyAction="http://tempuri.org/IZYTService/UpdateNextBackUpTimeResponse")]
        void UpdateNextBackUpTime(string sn, int state);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIAUnBackUpMsg", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIAUnBackUpMsgResponse")]
        void SendBELRETIAUnBackUpMsg(string sn, string msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/CheckBindState", ReplyAction="http://tempuri.org/IZYTService/CheckBindStateResponse")]
        bool CheckBindState(string sn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/SendBELRETIAOnlineState", ReplyAction="http://tempuri.org/IZYTService/SendBELRETIAOnlineStateResponse")]
        bool SendBELRETIAOnlineState(string sn, int category, System.DateTime localdatetime);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IZYTService/UpdateBackUpResult", ReplyAction="http://tempuri.org/IZYTService/UpdateBackUpResultResponse")]
        bool UpdateBackUpResult(System.Guid code, string result, string dbname);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IZYTServiceChannel : BELRETIA.WinService.BELRETIAWebServices.IZYTService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class BELRETIAServiceClient : System.ServiceModel.ClientBase<BELRETIA.WinService.BELRETIAWebServices.IZYTService>, BELRETIA.WinService.BELRETIAWebServices.IZYTService {
        
        public BELRETIAServiceClient() {
        }
        
        public BELRETIAServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public BELRETIAServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public BELRETIAServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public BELRETIAServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void DoWork() {
            base.Channel.DoWork();
        }
        
        public BELRETIA.WinService.BELRETIAWebServices.BELRETIAVersionInfo GetBELRETIAVersionInfo() {
            return base.Channel.GetBELRETIAVersionInfo();
        }
        
        public BELRETIA.WinService.BELRETIAWebServices.MP_UserBELRETIA GetBELRETIABindState(string sn) {
            return base.Channel.GetBELRETIABindState(sn);
        }
        
        public bool SendBELRETIAOnLineMessage(string sn, string ip) {
            return base.Channel.SendBELRETIAOnLineMessage(sn, ip);
        }
        
        public bool SendBELRETIAStopMessage(string sn) {
            return base.Channel.SendBELRETIAStopMessage(sn);
        }
        
        public bool SendBELRETIARunStateMessage(string sn) {
            return base.Channel.SendBELRETIARunStateMessage(sn);
        }
        
        public bool SendBELRETIAStartStateMessage(string sn) {
            return base.Channel.SendBELRETIAStartStateMessage(sn);
        }
        
        public bool SendBELRETIABackUpFailMessage(string msg, string sn, string dbname, string failcause) {
            return base.Channel.SendBELRETIABackUpFailMessage(msg, sn, dbname, failcause);
        }
        
        public bool SendBELRETIABackUpOkMessage(string msg, string state, string sn, string dbname) {
            return base.Channel.SendBELRETIABackUpOkMessage(msg, state, sn, dbname);
        }
        
        public void SetUpdateCount(string sn, string ip) {
            base.Channel.SetUpdateCount(sn, ip);
        }
        
        public void SendNextBackUpTime(string sn, int rule, System.DateTime clientbackuptime, int timespan, int state, System.Guid code, string sqlversion, string zytversion, string dbname) {
            base.Channel.SendNextBackUpTime(sn, rule, clientbackuptime, timespan, state, code, sqlversion, zytversion, dbname);
        }
        
        public void UpdateNextBackUpTime(string sn, int state) {
            base.Channel.UpdateNextBackUpTime(sn, state);
        }
        
        public void SendBELRETIAUnBackUpMsg(string sn, string msg) {
            base.Channel.SendBELRETIAUnBackUpMsg(sn, msg);
        }
        
        public bool CheckBindState(string sn) {
            return base.Channel.CheckBindState(sn);
        }
        
        public bool SendBELRETIAOnlineState(string sn, int category, System.DateTime localdatetime) {
            return base.Channel.SendBELRETIAOnlineState(sn, category, localdatetime);
        }
        
        public bool UpdateBackUpResult(System.Guid code, string result, string dbname) {
            return base.Channel.UpdateBackUpResult(code, result, dbname);
        }
    }
}
