/*
 * A length given both as seconds and as a value with its timescale, read from the native metadata
 * JSON.
 */
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.HermesController.Metadata;

public class Duration
{
    [JsonProperty("seconds")]
    public double Seconds { get; set; }
    
    [JsonProperty("timescale")]
    public long Timescale { get; set; }
    
    [JsonProperty("value")]
    public long Value { get; set; }
}
