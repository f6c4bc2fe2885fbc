/*
 * Models one card as reported by the command-line utility. Parse turns the utility's key/value
 * output into a device, the helper then fills FirmwareUpdates with the upgrade chain from the
 * profile catalog, and ToString renders the result as a single line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace IXDEFEN.Models
{
    public class IXDEFENDevice
    {
        public string Identifier;
        public string MediaType;
        public string CardType;
        public string CardGeneration;
        public string FirmwareVersion;
        /// <summary>
        /// Parse stores -1.0 here when it finds no usable Health value, so -1.0 marks a missing or
        /// unparseable reading.
        /// </summary>
        public double Health;
        public string PhysicalDevice;
        /// <summary>
        /// Starts empty, so a device whose chain was never attached reports no updates rather than
        /// failing on null.
        /// </summary>
        public List<(string from, string to, bool destructive)> FirmwareUpdates = new List<(string, string, bool)>();

        public IXDEFENDevice(string physicalDevice, string identifier, string mediaType, string cardType, string cardGeneration, string firmwareVersion, double health)
        {
            PhysicalDevice = physicalDevice;
            Identifier = identifier;
            MediaType = mediaType;
            CardType = cardType;
            CardGeneration = cardGeneration;
            FirmwareVersion = firmwareVersion;
            Health = health;
        }

        /// <summary>
        /// Returns null for empty output. Keys missing from the output leave the matching field
        /// null.
        /// </summary>
        internal static IXDEFENDevice Parse(string physicalDevice, Dictionary<string, string> deviceProperties)
        {
            if (deviceProperties == null || !deviceProperties.Any())
            {
                return null;
            }

            deviceProperties.TryGetValue("Drive Identifier", out string identifier);
            deviceProperties.TryGetValue("Media Type", out string mediaType);
            deviceProperties.TryGetValue("Card Type", out string cardType);
            deviceProperties.TryGetValue("Card Generation", out string cardGeneration);
            deviceProperties.TryGetValue("Firmware Version", out string firmwareVersion);

            // -1.0 is kept when Health is missing or not a number.
            double health = -1.0;
            // Only a present Health key is parsed; a value such as "abc" makes Double.Parse throw,
            // and the empty catch swallows it.
            if (deviceProperties.TryGetValue("Health", out string healthStr))
            {
                try
                {
                    // Parses with the invariant culture, since the tool prints a decimal point
                    // whatever the machine's locale.
                    health = Double.Parse(healthStr, CultureInfo.InvariantCulture);
                }
                catch
                {
                    // ignored
                }
            }

            return new IXDEFENDevice(physicalDevice, identifier, mediaType, cardType, cardGeneration, firmwareVersion, health);
        }

        /// <summary>
        /// Health and PhysicalDevice are not in this output.
        /// </summary>
        public override string ToString()
        {
            // Format FirmwareUpdates list as string
            var firmwareUpdatesStr = this.FirmwareUpdates.Count > 0
                ? string.Join(", ", this.FirmwareUpdates.Select(fu => $"{fu.from} → {fu.to}{(fu.destructive ? " (destructive)" : "")}"))
                : "none";

            // The update list is flattened first, so the chain v1.0→v1.1 (not destructive) then
            // v1.1→v2.0 (destructive) becomes "[v1.0 → v1.1, v1.1 → v2.0 (destructive)]".
            var fields = new Dictionary<string, object>
            {
                ["Identifier"] = this.Identifier,
                ["MediaType"] = this.MediaType,
                ["CardType"] = this.CardType,
                ["CardGeneration"] = this.CardGeneration,
                ["FirmwareVersion"] = this.FirmwareVersion,
                ["FirmwareUpdates"] = $"[{firmwareUpdatesStr}]"
            };

            // Each entry becomes "Key: value", and null fields are written as "null", for example
            // "Identifier: null" when the output lacked that key.
            return string.Join(", ", fields.Select(kvp => $"{kvp.Key}: {kvp.Value ?? "null"}"));
        }
    }
}
