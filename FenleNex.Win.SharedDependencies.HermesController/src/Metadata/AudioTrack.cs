/*
 * JSON shape of one audio track in clip metadata, bound to the native output's camelCase keys
 * through JsonProperty.
 */
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.HermesController.Metadata;

public class AudioTrack
{
    [JsonProperty("fourCC")]
    public string? FourCC { get; set; }
    
    [JsonProperty("channelCount")]
    public long ChannelCount { get; set; }
    
    [JsonProperty("duration")]
    public Duration? Duration { get; set; }
    
    [JsonProperty("sampleRate")]
    public long SampleRate { get; set; }
}
