/*
 * Holds a version record as a data contract with two optional members, a version and its
 * description. Each member is typed as an empty data contract class whose serialized name and
 * namespace are fixed by attributes, so the wire names do not follow the CLR names.
 */
namespace BELRETIA.WinService.BELRETIAWebServices {
    using System.Runtime.Serialization;
    using System;
    
    
    public partial class BELRETIAVersionInfo {
        
        /// <summary>
        /// OptionalField lets deserialization succeed when the incoming data lacks this member; the
        /// field then keeps its default of null.
        /// </summary>
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Z_ZYBVersion VersionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Z_ZYBVersionDesc VersionDescField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Z_ZYBVersion Version {
            get {
                return this.VersionField;
            }
            set {
                // A change notification is raised only when a different object reference is
                // assigned. Assigning the same instance again, or null when the field is already
                // null, does nothing.
                if ((object.ReferenceEquals(this.VersionField, value) != true)) {
                    this.VersionField = value;
                    this.RaisePropertyChanged("Version");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Z_ZYBVersionDesc VersionDesc {
            get {
                return this.VersionDescField;
            }
            set {
                // Same reference check as Version: reassigning the current instance raises no
                // VersionDesc notification.
                if ((object.ReferenceEquals(this.VersionDescField, value) != true)) {
                    this.VersionDescField = value;
                    this.RaisePropertyChanged("VersionDesc");
                }
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="Z_ZYBVersion", Namespace="http://schemas.datacontract.org/2004/07/ZYB.Web")]
    [System.SerializableAttribute()]
    public partial class Z_ZYBVersion : object {
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="Z_ZYBVersionDesc", Namespace="http://schemas.datacontract.org/2004/07/ZYB.Web")]
    [System.SerializableAttribute()]
    public partial class Z_ZYBVersionDesc : object {
    }
}
