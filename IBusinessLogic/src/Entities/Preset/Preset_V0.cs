/*
 * Maps a parameter-based preset layout to and from JSON, with Preset_V0 as the root and
 * ReviewParameter entries in its source and clip review lists. It shares Preset's keys for file
 * copying, the patterns, the counter and the folder flags. It differs by using "parameter" keys,
 * plain string option labels and a single sidecar name array, and it has no
 * "dontAllowRepetitionAndTrim" or "mandatory" keys. As in Preset, name, description, ignoreBundles
 * and the sidecar names are written only when at least one review list is non-null.
 */
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Json;

namespace IBusinessLogic.Entities.Preset
{
    public class Preset_V0 : PresetVersion
    {
        [JsonIgnore]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Uses the same gate as Preset but tests SourceReviewParameters and ClipReviewParameters,
        /// so both being null drops "name" from the output.
        /// </summary>
        public bool ShouldSerializeName() => SourceReviewParameters != null || ClipReviewParameters != null;

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        public bool ShouldSerializeDescription() => SourceReviewParameters != null || ClipReviewParameters != null;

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

        [JsonProperty(PropertyName = "counter", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceCounter { get; set; }

        [JsonProperty(PropertyName = "flattenFolders")]
        public bool FlattenFolders { get; set; }

        [JsonProperty(PropertyName = "ignoreEmptyFolders")]
        public bool IgnoreEmptyFolders { get; set; }

        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "ignoreBundles")]
        public object IgnoreBundles { get; set; }

        public bool ShouldSerializeIgnoreBundles() => SourceReviewParameters != null || ClipReviewParameters != null;

        /// <summary>
        /// One flat list under "iconikSidecarParameterNames", written under the same review-list
        /// gate as name and description.
        /// </summary>
        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "iconikSidecarParameterNames")]
        public string[] IconikSidecarParameterNames { get; set; }

        public bool ShouldSerializeIconikSidecarParameterNames() => SourceReviewParameters != null || ClipReviewParameters != null;

        /// <summary>
        /// A null list is omitted on write. When both lists are null, that also removes every gated
        /// key above.
        /// </summary>
        [JsonProperty(PropertyName = "sourceReviewParameters", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewParameter[] SourceReviewParameters { get; set; }

        [JsonProperty(PropertyName = "clipReviewParameters", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewParameter[] ClipReviewParameters { get; set; }
    }

    /// <summary>
    /// A review entry keyed by "parameterName" and "parameterType". Its options are bare labels
    /// rather than the name and value pairs ReviewElement uses.
    /// </summary>
    public class ReviewParameter
    {
        [JsonProperty(PropertyName = "parameterName")]
        public string ParameterName { get; set; }

        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }

        /// <summary>
        /// Read and written as the name of a ReviewElementType member, the same enum that Preset's
        /// ReviewElement uses for "type".
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [JsonProperty(PropertyName = "parameterType")]
        public ReviewElementType? ParameterType { get; set; }

        /// <summary>
        /// Left out when null, so an entry without choices has no "optionLabels" key.
        /// </summary>
        [JsonConverter(typeof(NoFormattingConverter))]
        [JsonProperty(PropertyName = "optionLabels", NullValueHandling = NullValueHandling.Ignore)]
        public string[] OptionLabels { get; set; }

        [JsonProperty(PropertyName = "autoIncrement", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoIncrement { get; set; }

        [JsonProperty(PropertyName = "value", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        /// <summary>
        /// The key here is "persistenceType", while ReviewElement uses "persistency" for the same
        /// PersistenceType enum. The key is absent when null.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [JsonProperty(PropertyName = "persistenceType", NullValueHandling = NullValueHandling.Ignore)]
        public PersistenceType? PersistenceType { get; set; }
    }
}
