using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace FenleNex.Win.SharedDependencies.MHL{
    [Serializable]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [XmlType(Namespace="urn:ASC:MHL:v2.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class CreatorInfoType{
        
        private System.DateTime creationdateField;
        
        private string hostnameField;
        
        private ToolType toolField;
        
        private AuthorType[] authorField;
        
        private string locationField;
        
        private string commentField;
        
        public System.DateTime creationdate {
            get {
                return this.creationdateField;
            }
            set {
                this.creationdateField = value;
            }
        }
        
        public string hostname {
            get {
                return this.hostnameField;
            }
            set {
                this.hostnameField = value;
            }
        }
        
        public ToolType tool {
            get {
                return this.toolField;
            }
            set {
                this.toolField = value;
            }
        }
        
        [XmlElement("author")]
        public AuthorType[] author {
            get {
                return this.authorField;
            }
            set {
                this.authorField = value;
            }
        }
        
        public string location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
            }
        }
        
        public string comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [XmlType(Namespace="urn:ASC:MHL:v2.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class ToolType {
        
        private string versionField;
        
        private string valueField;
        
        [XmlAttribute]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        [XmlText]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
