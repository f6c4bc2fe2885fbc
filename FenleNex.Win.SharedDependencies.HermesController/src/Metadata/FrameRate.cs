/*
 * Frame rate given both as a value with its timescale and as frames per second, read from metadata
 * JSON.
 */
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.HermesController.Metadata;

public class FrameRate
{
    [JsonProperty("timescale")]
    public long Timescale { get; set; }
    
    [JsonProperty("value")]
    public long Value { get; set; }
    
    [JsonProperty("framePerSecond")]
    public double FramePerSecond { get; set; }
}
