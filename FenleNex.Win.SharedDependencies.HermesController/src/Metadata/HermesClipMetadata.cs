/*
 * Deserialization target for one clip's entry in the native metadata JSON, with each property
 * bound to a camelCase key.
 */
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.HermesController.Metadata;

public class HermesClipMetadata
{
    [JsonProperty("clipName")]
    public string? ClipName { get; set; }
    
    [JsonProperty("audioTracks")]
    public AudioTrack[]? AudioTracks { get; set; }
    
    [JsonProperty("format")]
    public string? Format { get; set; }
    
    [JsonProperty("duration")]
    public Duration? Duration { get; set; }

    /// <summary>
    /// Never read from JSON: each instance gets its own zero start with timescale 1000000, and this
    /// getter-only property returns that same object on every read.
    /// </summary>
    [JsonIgnore]
    public StartTime StartTime { get; } = new ()
    {
        Value = 0,
        Timescale = 1000000, 
        Seconds = 0
    };
    
    [JsonProperty("videoTracks")]
    public VideoTrack[]? VideoTracks { get; set; }
    
    /// <summary>
    /// ParseMetadata uses this value as its dictionary key.
    /// </summary>
    [JsonProperty("filePath")]
    public string? FilePath { get; set; }
    
    /// <summary>
    /// Holds the free-form metaData object as string keys with untyped values.
    /// </summary>
    [JsonProperty("metaData")]
    public Dictionary<string, object>? AdditionalMetadata { get; set; }
    
    [JsonProperty("timecode")]
    public Timecode? Timecode { get; set; }
}
