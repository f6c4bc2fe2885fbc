using Newtonsoft.Json;

namespace IBusinessLogic.Entities.Preset
{
    /// <summary>
    /// The version every preset file carries, read first to pick the layout to read it with.
    /// </summary>
    public class PresetVersion
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
