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
    public partial class DirectoryHashType{
        
        private DirectoryHashTypePath pathField;
        
        private DirectoryHashFormatContainerType contentField;
        
        private DirectoryHashFormatContainerType structureField;
        
        private string previousPathField;
        
        private MetadataType metadataField;
        
        public DirectoryHashTypePath path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        public DirectoryHashFormatContainerType content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
        
        public DirectoryHashFormatContainerType structure {
            get {
                return this.structureField;
            }
            set {
                this.structureField = value;
            }
        }
        
        public string previousPath {
            get {
                return this.previousPathField;
            }
            set {
                this.previousPathField = value;
            }
        }
        
        public MetadataType metadata {
            get {
                return this.metadataField;
            }
            set {
                this.metadataField = value;
            }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [XmlType(AnonymousType=true, Namespace="urn:ASC:MHL:v2.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class DirectoryHashTypePath{
        
        private System.DateTime creationdateField;
        
        private bool creationdateFieldSpecified;
        
        private System.DateTime lastmodificationdateField;
        
        private bool lastmodificationdateFieldSpecified;
        
        private string valueField;
        
        [XmlAttribute]
        public System.DateTime creationdate {
            get {
                return this.creationdateField;
            }
            set {
                this.creationdateField = value;
            }
        }
        
        [XmlIgnore]
        public bool creationdateSpecified {
            get {
                return this.creationdateFieldSpecified;
            }
            set {
                this.creationdateFieldSpecified = value;
            }
        }
        
        [XmlAttribute]
        public System.DateTime lastmodificationdate {
            get {
                return this.lastmodificationdateField;
            }
            set {
                this.lastmodificationdateField = value;
            }
        }
        
        [XmlIgnore]
        public bool lastmodificationdateSpecified {
            get {
                return this.lastmodificationdateFieldSpecified;
            }
            set {
                this.lastmodificationdateFieldSpecified = value;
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

    [Serializable]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [XmlType(Namespace="urn:ASC:MHL:v2.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class DirectoryHashFormatContainerType {
        
        private HashFormatType c4Field;
        
        private HashFormatType md5Field;
        
        private HashFormatType sha1Field;
        
        private HashFormatType xxh128Field;
        
        private HashFormatType xxh3Field;
        
        private HashFormatType xxh64Field;
        
        public HashFormatType c4 {
            get {
                return this.c4Field;
            }
            set {
                this.c4Field = value;
            }
        }
        
        public HashFormatType md5 {
            get {
                return this.md5Field;
            }
            set {
                this.md5Field = value;
            }
        }
        
        public HashFormatType sha1 {
            get {
                return this.sha1Field;
            }
            set {
                this.sha1Field = value;
            }
        }
        
        public HashFormatType xxh128 {
            get {
                return this.xxh128Field;
            }
            set {
                this.xxh128Field = value;
            }
        }
        
        public HashFormatType xxh3 {
            get {
                return this.xxh3Field;
            }
            set {
                this.xxh3Field = value;
            }
        }
        
        public HashFormatType xxh64 {
            get {
                return this.xxh64Field;
            }
            set {
                this.xxh64Field = value;
            }
        }
    }
}
