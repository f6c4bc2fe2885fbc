/*
 * Message for a disk that became busy. It holds only the disk's root path and title.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class DiskBusyEvent : EventBase
    {
        [JsonProperty(PropertyName = "DiskIdle_rootFilePath")]
        public string RootFilePath { get; set; }
        [JsonProperty(PropertyName = "DiskIdle_title")]
        public string Title { get; set; }
    }
}
