/*
 * Defines the JSON shape of a transfers-added script event: it derives from EventBase and carries
 * a timestamp string, a transfer type string and groups that each hold their own transfers.
 * Newtonsoft.Json attributes fix the camel-case property names, and both label getters return an
 * empty string in place of null.
 */
using System;
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class TransfersAddedEvent : EventBase
    {
        /// <summary>
        /// Kept as a string, so Newtonsoft writes the text exactly as assigned, with no date
        /// conversion.
        /// </summary>
        [JsonProperty(PropertyName = "addedAt")]
        public string AddedAt { get; set; }

        [JsonProperty(PropertyName = "transferType")]
        public string TransferType { get; set; }

        [JsonProperty(PropertyName = "transferGroups")]
        public Transfergroup[] TransferGroups { get; set; }
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    // Used in class TransfersAddedEvent
    internal class Transfergroup
    {
        private string _sourceLabel;

        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "sourcePaths")]
        public string[] SourcePaths { get; set; }

        [JsonProperty(PropertyName = "sourceLabel")]
        public string SourceLabel
        {
            // Returns an empty string when no label was set or null was assigned, so serialised
            // output carries "" rather than null.
            get => _sourceLabel ?? string.Empty;
            set => _sourceLabel = value;
        }

        [JsonProperty(PropertyName = "transfers")]
        public Transfer[] Transfers { get; set; }
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    // Used in class Transfergroup
    internal class Transfer
    {
        private string _sourceLabel;

        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "sourcePaths")]
        public string[] SourcePaths { get; set; }

        [JsonProperty(PropertyName = "sourceLabel")]
        public string SourceLabel
        {
            // Same null-to-empty fallback as the group label.
            get => _sourceLabel ?? string.Empty;
            set => _sourceLabel = value;
        }

        [JsonProperty(PropertyName = "destinationPath")]
        public string DestinationPath { get; set; }
    }
}
