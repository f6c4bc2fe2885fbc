/*
 * Maps a preset to and from JSON through Json.NET attributes. Preset is the root object, and
 * ReviewElement and ReviewOption are nested in its source and clip review lists. The JSON keys
 * come from the JsonProperty attributes, not from the C# names. Several ShouldSerialize methods
 * share one test, so name, description, ignoreBundles and the three sidecar arrays are written
 * only when at least one of the two review arrays is non-null. The other properties follow their
 * own null handling.
 */
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Json;

namespace IBusinessLogic.Entities.Preset
{
    public class Preset : PresetVersion
    {
        /// <summary>
        /// Excluded from JSON in both directions, so it stays null after deserializing until code
        /// outside the serializer assigns it.
        /// </summary>
        [JsonIgnore]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize plus the property name before writing, and false drops
        /// "name" from the output. For example, both review arrays null gives false, while an empty
        /// SourceReviewElements array is non-null and gives true.
        /// </summary>
        public bool ShouldSerializeName() => SourceReviewElements != null || ClipReviewElements != null;

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        public bool ShouldSerializeDescription() => SourceReviewElements != null || ClipReviewElements != null;

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "doNotCopyFiles", NullValueHandling = NullValueHandling.Ignore)]
        public string[] DoNotCopyFiles { get; set; }

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "copyOnlyFiles", NullValueHandling = NullValueHandling.Ignore)]
        public string[] CopyOnlyFiles { get; set; }

        [JsonProperty(PropertyName = "renamePattern")]
        public string RenamePattern { get; set; }

        [JsonProperty(PropertyName = "folderPattern")]
        public string FolderPattern { get; set; }

        [JsonProperty(PropertyName = "labelPattern")]
        public string LabelPattern { get; set; }

        /// <summary>
        /// The C# name differs from the JSON key, so renaming the key changes which JSON entry is
        /// read and written even though the property name stays the same.
        /// </summary>
        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "dontAllowRepetitionAndTrim")]
        public string[] SanatizePatterns { get; set; }

        /// <summary>
        /// A null counter is left out of the output, and a JSON null is skipped on read, so the
        /// property keeps whatever value it already had.
        /// </summary>
        [JsonProperty(PropertyName = "counter", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceCounter { get; set; }

        /// <summary>
        /// A plain bool with no null handling, so a JSON file without this key reads as false.
        /// </summary>
        [JsonProperty(PropertyName = "flattenFolders")]
        public bool FlattenFolders { get; set; }

        [JsonProperty(PropertyName = "ignoreEmptyFolders")]
        public bool IgnoreEmptyFolders { get; set; }

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "ignoreBundles")]
        public object IgnoreBundles { get; set; }

        public bool ShouldSerializeIgnoreBundles() => SourceReviewElements != null || ClipReviewElements != null;

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "iconikSidecarElements")]
        public string[] IconikSidecarElements { get; set; }

        public bool ShouldSerializeIconikSidecarElements() => SourceReviewElements != null || ClipReviewElements != null;

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "iconikSidecarExtensions")]
        public string[] IconikSidecarExtensions { get; set; }

        public bool ShouldSerializeIconikSidecarExtensions() => SourceReviewElements != null || ClipReviewElements != null;

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "iconikSidecarDestinations")]
        public string[] IconikSidecarDestinations { get; set; }

        public bool ShouldSerializeIconikSidecarDestinations() => SourceReviewElements != null || ClipReviewElements != null;

        /// <summary>
        /// These two arrays are the switch the ShouldSerialize methods test. They are omitted
        /// themselves when null, so a preset with neither list writes none of the gated keys
        /// either.
        /// </summary>
        [JsonProperty(PropertyName = "sourceReviewElements", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewElement[] SourceReviewElements { get; set; }

        [JsonProperty(PropertyName = "clipReviewElements", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewElement[] ClipReviewElements { get; set; }
    }

    /// <summary>
    /// One entry of a review list. Type, Persistency, AutoIncrement and Mandatory are nullable, so
    /// an absent key stays distinguishable from a default enum member or from false.
    /// </summary>
    public class ReviewElement
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the enum member's name rather than its number, and
        /// a string matching no member fails to deserialize.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [JsonProperty(PropertyName = "type")]
        public ReviewElementType? Type { get; set; }

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "options", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewOption[] Options { get; set; }

        /// <summary>
        /// Omitted when null, so only entries that set it explicitly carry an "autoIncrement" key.
        /// </summary>
        [JsonProperty(PropertyName = "autoIncrement", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoIncrement { get; set; }

        [JsonProperty(PropertyName = "value", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [JsonProperty(PropertyName = "persistency", NullValueHandling = NullValueHandling.Ignore)]
        public PersistenceType? Persistency { get; set; }

        [JsonProperty(PropertyName = "mandatory", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Mandatory { get; set; }
    }

    /// <summary>
    /// A name and value pair listed under a review element's "options" key.
    /// </summary>
    public class ReviewOption
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
