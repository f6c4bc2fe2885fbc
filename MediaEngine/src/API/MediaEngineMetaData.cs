using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MediaEngine.API
{
    /// <summary>
    /// The engine's metadata reply for one clip, kept as the engine sends it.
    /// </summary>
    public class MediaEngineMetaData
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }
}
