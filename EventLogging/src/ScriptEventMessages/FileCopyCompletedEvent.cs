/*
 * Message sent when a copy job ends, filled from FileCopyInformation by FileCopyCompleted. Times
 * and state arrive already converted: StartedAt as a 14-digit timestamp, Duration in seconds,
 * State as a label from ConvertState, and the verification mode as an enum description or Off.
 * OrganizeValues is itself a JSON array held in a string, so scripts receive it as a quoted string
 * and must parse it again. The source info, transfer log path and MHL path keys are left out
 * entirely when their values are null, so scripts must check that those keys exist.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class FileCopyCompletedEvent : EventBase
    {
        [JsonProperty(PropertyName = "FileCopyCompleted_id")]
        public Guid Id { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_sourceVolumeName")]
        public string SourceVolumeName { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_sourcePaths")]
        public string[] SourcePaths { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_destinationVolumeName")]
        public string DestinationVolumeName { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_destinationPath")]
        public string DestinationPath { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_startedAt")]
        public string StartedAt { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_bytesCopied")]
        public long BytesCopied { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_duration")]
        public double Duration { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_verificationMode")]
        public string CheckpointMode { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_state")]
        public string State { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_organizeValues")]
        public string OrganizeValues { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_presetName")]
        public string PresetName { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_sourceInfo", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> SourceReview { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_transferLogJSONPath", NullValueHandling = NullValueHandling.Ignore)]
        public string TransferLogJSONPath { get; set; }
        [JsonProperty(PropertyName = "FileCopyCompleted_mhlPath", NullValueHandling = NullValueHandling.Ignore)]
        public string MhlPath { get; set; }
    }
}
