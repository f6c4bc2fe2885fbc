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
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public partial class HashType: IHashType{
        
        private HashTypePath pathField;
        
        private HashFormatType c4Field;

        private HashFormatType md5Field;

        private HashFormatType sha1Field;

        private HashFormatType xxh128Field;

        private HashFormatType xxh3Field;

        private HashFormatType xxh64Field;

        private string previousPathField;

        private ClipInfoMetadataType metadataField;
        
        public HashTypePath path {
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

        public string previousPath {
            get {
                return this.previousPathField;
            }
            set {
                this.previousPathField = value;
            }
        }

        public ClipInfoMetadataType metadata {
            get {
                return this.metadataField;
            }
            set {
                this.metadataField = value;
            }
        }
    }
}
