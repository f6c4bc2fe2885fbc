/*
 * Message for a checkpoint issue. It holds a fixed description and the affected file path under
 * VerificationIssue_ keys.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class CheckpointIssueEvent : EventBase
    {
        [JsonProperty(PropertyName = "VerificationIssue_description")]
        public string Description { get; set; }
        [JsonProperty(PropertyName = "VerificationIssue_filePath")]
        public string FilePath { get; set; }       
    }
}
