/*
 * Holds one license record as deserialized by Newtonsoft.Json. Snake_case JSON keys map to
 * properties through JsonProperty attributes, while the other properties rely on the serializer's
 * default name matching. ToString flattens the fields, including both device lists, into a single
 * line.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class HLMLicense
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Product { get; set; }
        public int Activations { get; set; }
        public int Seats { get; set; }

        [JsonProperty("used_activations")]
        public int UsedActivations { get; set; }

        [JsonProperty("has_activations")]
        public bool HasActivations { get; set; }

        [JsonProperty("eligible_for_updates")]
        public bool EligibleForUpdates { get; set; }

        [JsonProperty("is_pro")]
        public bool IsProLicense { get; set; }

        /// <summary>
        /// DateTime cannot be null, so a JSON object without updates_until leaves DateTime.MinValue
        /// here; created_at behaves the same.
        /// </summary>
        [JsonProperty("updates_until")]
        public DateTime UpdatesUntil { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// AllowedDevices holds plain strings, while ActivatedDevices holds HLMDevice objects; with
        /// no initializer, either stays null when its key is absent.
        /// </summary>
        public List<string> AllowedDevices { get; set; }
        public List<HLMDevice> ActivatedDevices { get; set; }

        public override string ToString()
        {
            // Key is not part of the ToString output.
            var id = Id?.ToString() ?? "null";
            var product = Product?.ToString() ?? "null";
            var activations = Activations.ToString();
            var seats = Seats.ToString();
            var usedActivations = UsedActivations.ToString();
            var hasActivations = HasActivations.ToString();
            var eligibleForUpdates = EligibleForUpdates.ToString();
            var isProLicense = IsProLicense.ToString();
            var updatesUntil = UpdatesUntil.ToString();
            var createdAt = CreatedAt.ToString();
            // A null list prints as [null] and an empty list as []; for example, ids a and b give
            // [a; b].
            var allowedDevices = AllowedDevices == null ? "null" : string.Join("; ", AllowedDevices);
            // string.Join calls HLMDevice.ToString on each element, giving entries like [Id = x,
            // Name = y; Id = z, Name = w].
            var activatedDevices = ActivatedDevices == null ? "null" : string.Join("; ", ActivatedDevices);

            return $"Id = {id}, Product = {product}, Activations = {activations}, Seats = {seats}, UsedActivations = {usedActivations}, HasActivations = {hasActivations}, EligibleForUpdates = {eligibleForUpdates}, IsProLicense = {isProLicense}, UpdatesUntil = {updatesUntil}, CreatedAt = {createdAt}, AllowedDevices = [{allowedDevices}], ActivatedDevices = [{activatedDevices}]";
        }
    }
}
