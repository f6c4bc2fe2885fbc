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
    public partial class MetadataType{
    }

    [Serializable]
    [DebuggerStepThrough]
    public partial class SourceInfoMetadataType : MetadataType{
        [XmlElement("sourceinfo")]
        public SourceInfo SourceInfo { get; set; }
    }

    [Serializable]
    [DebuggerStepThrough]
    public partial class ClipInfoMetadataType : MetadataType{
        [XmlElement("clipinfo")]
        public ClipInfo ClipInfo { get; set; }
    }
}
