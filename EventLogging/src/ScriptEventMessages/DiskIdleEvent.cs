/*
 * Message for an idle disk. It holds the root path and title, a role string built from the source
 * and destination flags, and YES or NO for failed transfers.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class DiskIdleEvent : EventBase
    {
        [JsonProperty(PropertyName = "DiskIdle_diskType")]
        public string DiskType { get; set; }
        [JsonProperty(PropertyName = "DiskIdle_hasFailedTransfers")]
        public string HasFailedTransfers { get; set; }
        [JsonProperty(PropertyName = "DiskIdle_rootFilePath")]
        public string RootFilePath { get; set; }
        [JsonProperty(PropertyName = "DiskIdle_title")]
        public string Title { get; set; }
    }
}
