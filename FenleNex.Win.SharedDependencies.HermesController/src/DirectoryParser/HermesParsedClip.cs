/*
 * Describes a clip parsed from a directory: its name, its ClipFormat and a list of ClipAsset
 * entries, each pairing an AssetType with a file path, all bound to JSON names through Newtonsoft
 * attributes. EnumMember gives each enum member a string name, which a string enum converter uses;
 * without one, Newtonsoft reads and writes these enums as integers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Runtime.Serialization;

namespace FenleNex.Win.SharedDependencies.HermesController.DirectoryParser
{
    public enum AssetType
    {
        /// <summary>
        /// AV is 0, so an asset read without a "type" property keeps AV.
        /// </summary>
        [EnumMember(Value = "av")]
        AV = 0,

        [EnumMember(Value = "audio")]
        AUDIO,

        [EnumMember(Value = "imageSeqFrame")]
        IMAGE_SEQ_FRAME,

        [EnumMember(Value = "image")]
        IMAGE,
    }

    public enum ClipFormat
    {
        /// <summary>
        /// MOV is 0, the value Format keeps when the JSON has no "format" property.
        /// </summary>
        [EnumMember(Value = "MOV")]
        MOV = 0,

        [EnumMember(Value = "MXF")]
        MXF,

        [EnumMember(Value = "REDCODE")]
        REDCODE,

        [EnumMember(Value = "CanonRAW")]
        CANON_RAW,

        [EnumMember(Value = "BRAW")]
        BRAW,

        [EnumMember(Value = "ARRIRAW")]
        ARRIRAW,
        [EnumMember(Value = "MTS")]
        MTS,

        [EnumMember(Value = "MPEG-4")]
        MPEG4,

        [EnumMember(Value = "PhantomCine")]
        PHANTOM_CINE,

        [EnumMember(Value = "NRAW")]
        NRAW,

        [EnumMember(Value = "CinemaDNG")]
        DNG,

        [EnumMember(Value = "M2T")]
        M2T,

        [EnumMember(Value = "Audio" )]
        AUDIO,

        [EnumMember(Value = "Image" )]
        IMAGE,
    }

    [Flags]
    public enum ExcludeClipFormats
    {
        [EnumMember(Value = "None")]
        NONE = 0,

        [EnumMember(Value = "Image")]
        IMAGE = 1 << 22, // Image formats.
    }

    [JsonObject]
    public class ClipAsset
    {
        [JsonProperty("type")]
        public AssetType Type { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }
    }

    [JsonObject]
    public class HermesParsedClip
    {
        [JsonProperty("clipAssets")]
        public List<ClipAsset> ClipAssets { get; set; }

        [JsonProperty("format")]
        public ClipFormat Format { get; set; }

        [JsonProperty("clipName")]
        public string ClipName { get; set; }
    }
}
