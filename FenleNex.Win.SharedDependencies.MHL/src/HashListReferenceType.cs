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
    public partial class HashListReferenceType{
        
        private string pathField;
        
        private HashFormatType c4Field;
        
        public string path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        public HashFormatType c4 {
            get {
                return this.c4Field;
            }
            set {
                this.c4Field = value;
            }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [XmlType(Namespace="urn:ASC:MHL:v2.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class HashFormatType{
        
        private ActionAttributeType actionField;
        
        private bool actionFieldSpecified;
        
        private System.DateTime hashdateField;
        
        private bool hashdateFieldSpecified;
        
        private string structureField;
        
        private string valueField;
        
        [XmlAttribute]
        public ActionAttributeType action {
            get {
                return this.actionField;
            }
            set {
                this.actionField = value;
            }
        }
        
        [XmlIgnore]
        public bool actionSpecified {
            get {
                return this.actionFieldSpecified;
            }
            set {
                this.actionFieldSpecified = value;
            }
        }
        
        [XmlAttribute]
        public System.DateTime hashdate {
            get {
                return this.hashdateField;
            }
            set {
                this.hashdateField = value;
            }
        }
        
        [XmlIgnore]
        public bool hashdateSpecified {
            get {
                return this.hashdateFieldSpecified;
            }
            set {
                this.hashdateFieldSpecified = value;
            }
        }

        [XmlAttribute]
        public string structure {
            get {
                return this.structureField;
            }
            set {
                this.structureField = value;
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
