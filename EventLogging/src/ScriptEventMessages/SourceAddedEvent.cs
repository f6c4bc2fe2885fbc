/*
 * Message for a newly added source. It holds the source's name and its list of paths.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class SourceAddedEvent : EventBase
    {
        [JsonProperty(PropertyName = "SourceAdded_name")]
        public string SourceName { get; set; }
        [JsonProperty(PropertyName = "SourceAdded_paths")]
        public string[] SourcePaths { get; set; }
    }
}
