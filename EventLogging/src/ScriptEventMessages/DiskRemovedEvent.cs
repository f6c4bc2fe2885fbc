/*
 * Message for a removed disk. It holds the root path, the title and the removal time as a 14-digit
 * timestamp string.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class DiskRemovedEvent : EventBase
    {
        [JsonProperty(PropertyName = "DiskRemoved_rootFilePath")]
        public string RootFilePath { get; set; }
        [JsonProperty(PropertyName = "DiskRemoved_title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "DiskRemoved_unmountedAt")]
        public string UnMountedAt { get; set; }
    }
}
