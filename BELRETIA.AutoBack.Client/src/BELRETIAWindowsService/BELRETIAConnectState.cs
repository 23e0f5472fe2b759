namespace BELRETIA.AutoBack.Client.BELRETIAWindowsService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BELRETIAConnectState", Namespace="http://schemas.datacontract.org/2004/07/BELRETIA.WinService.Logics")]
    [System.SerializableAttribute()]
    public partial class BELRETIAConnectState : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [global::System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DBStateField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsPlusField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string BELRETIADriveNameField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool BELRETIARunStateField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ZYTSNField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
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
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsPlus {
            get {
                return this.IsPlusField;
            }
            set {
                if ((this.IsPlusField.Equals(value) != true)) {
                    this.IsPlusField = value;
                    this.RaisePropertyChanged("IsPlus");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string BELRETIADriveName {
            get {
                return this.BELRETIADriveNameField;
            }
            set {
                if ((object.ReferenceEquals(this.BELRETIADriveNameField, value) != true)) {
                    this.BELRETIADriveNameField = value;
                    this.RaisePropertyChanged("BELRETIADriveName");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool BELRETIARunState {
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
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string ZYTSN {
            get {
                return this.ZYTSNField;
            }
            set {
                if ((object.ReferenceEquals(this.ZYTSNField, value) != true)) {
                    this.ZYTSNField = value;
                    this.RaisePropertyChanged("ZYTSN");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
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
}
