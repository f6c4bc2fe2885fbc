namespace FenleNex.Win.SharedDependencies.MHL
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:ASC:MHL:v2.0")]
    public partial class HashTypePath {
        
        private string sizeField;
        
        private System.DateTime creationdateField;
        
        private bool creationdateFieldSpecified;
        
        private System.DateTime lastmodificationdateField;
        
        private bool lastmodificationdateFieldSpecified;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string size {
            get {
                return this.sizeField;
            }
            set {
                this.sizeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime creationdate {
            get {
                return this.creationdateField;
            }
            set {
                this.creationdateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool creationdateSpecified {
            get {
                return this.creationdateFieldSpecified;
            }
            set {
                this.creationdateFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime lastmodificationdate {
            get {
                return this.lastmodificationdateField;
            }
            set {
                this.lastmodificationdateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lastmodificationdateSpecified {
            get {
                return this.lastmodificationdateFieldSpecified;
            }
            set {
                this.lastmodificationdateFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:v2.0")]
    public partial class RootDirectoryHashType {
        
        private DirectoryHashFormatContainerType contentField;
        
        private DirectoryHashFormatContainerType structureField;
        
        /// <remarks/>
        public DirectoryHashFormatContainerType content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
        
        /// <remarks/>
        public DirectoryHashFormatContainerType structure {
            get {
                return this.structureField;
            }
            set {
                this.structureField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:v2.0")]
    public partial class ProcessInfoType {
        
        private ProcessType processField;
        
        private RootDirectoryHashType roothashField;
        
        private string[] ignoreField;
        
        /// <remarks/>
        public ProcessType process {
            get {
                return this.processField;
            }
            set {
                this.processField = value;
            }
        }
        
        /// <remarks/>
        public RootDirectoryHashType roothash {
            get {
                return this.roothashField;
            }
            set {
                this.roothashField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("pattern", IsNullable=false)]
        public string[] ignore {
            get {
                return this.ignoreField;
            }
            set {
                this.ignoreField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:v2.0")]
    public enum ActionAttributeType {
        
        /// <remarks/>
        original,
        
        /// <remarks/>
        verified,
        
        /// <remarks/>
        failed,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:v2.0")]
    public enum ProcessType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("in-place")]
        inplace,
        
        /// <remarks/>
        transfer,
        
        /// <remarks/>
        flatten,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:v2.0")]
    public partial class AuthorType {
        
        private string emailField;
        
        private string phoneField;
        
        private string roleField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string email {
            get {
                return this.emailField;
            }
            set {
                this.emailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string phone {
            get {
                return this.phoneField;
            }
            set {
                this.phoneField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string role {
            get {
                return this.roleField;
            }
            set {
                this.roleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:DIRECTORY:v2.0")]
    [System.Xml.Serialization.XmlRootAttribute("ascmhldirectory", Namespace="urn:ASC:MHL:DIRECTORY:v2.0", IsNullable=false)]
    public partial class DirectoryType {

        public DirectoryType()
            {
            this.hashlist = new System.Collections.Generic.List<HashlistType>();
        }

        private System.Collections.Generic.List<HashlistType> hashlistField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("hashlist")]
        public System.Collections.Generic.List<HashlistType> hashlist {
            get {
                return this.hashlistField;
            }
            set {
                this.hashlistField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ASC:MHL:DIRECTORY:v2.0")]
    public partial class HashlistType {
        
        private string pathField;
        
        private HashFormatType c4Field;
        
        private string sequencenrField;
        
        /// <remarks/>
        public string path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        /// <remarks/>
        public HashFormatType c4 {
            get {
                return this.c4Field;
            }
            set {
                this.c4Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string sequencenr {
            get {
                return this.sequencenrField;
            }
            set {
                this.sequencenrField = value;
            }
        }
    }
}
