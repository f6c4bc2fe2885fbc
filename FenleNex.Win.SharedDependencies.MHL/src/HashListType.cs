using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL{
    [Serializable]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [XmlType(Namespace="urn:ASC:MHL:v2.0")]
    [XmlRoot("hashlist", Namespace="urn:ASC:MHL:v2.0", IsNullable=false)]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class HashListType : IMhlType{
        
        private CreatorInfoType creatorinfoField;
        
        private ProcessInfoType processinfoField;
        
        private object[] hashesField;
        
        private SourceInfoMetadataType metadataField;
        
        private HashListReferenceType[] referencesField;
        
        private string versionField;
        
        public string MhlVersion { 
            get { return version; }
        }

        public HashListType() {
            this.versionField = "2.0";
        }

        [XmlAttribute]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }

        public CreatorInfoType creatorinfo {
            get {
                return this.creatorinfoField;
            }
            set {
                this.creatorinfoField = value;
            }
        }
        
        public ProcessInfoType processinfo {
            get {
                return this.processinfoField;
            }
            set {
                this.processinfoField = value;
            }
        }
        
        [XmlArrayItem("directoryhash", typeof(DirectoryHashType), IsNullable=false)]
        [XmlArrayItem("hash", typeof(HashType), IsNullable=false)]
        public object[] hashes {
            get {
                return this.hashesField;
            }
            set {
                this.hashesField = value;
            }
        }
        
        public SourceInfoMetadataType metadata {
            get {
                return this.metadataField;
            }
            set {
                this.metadataField = value;
            }
        }
        
        [XmlArrayItem("hashlistreference", IsNullable=false)]
        public HashListReferenceType[] references {
            get {
                return this.referencesField;
            }
            set {
                this.referencesField = value;
            }
        }
    }
}
