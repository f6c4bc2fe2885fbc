/*
 * Holds one IXDEFEN drive's reported details, including its health value and the firmware updates
 * it can take, and formats them for logging. The constructor sets every field except
 * FirmwareUpdates, which starts empty and is filled afterwards.
 */
namespace Service.DriveVendors.IXDEFEN
{
    public class IXDEFENDevice
    {
        public string Identifier;
        public string MediaType;
        public string CardType;
        public string CardGeneration;
        public string FirmwareVersion;
        public double Health;

        /// <summary>
        /// Each entry gives a firmware number, a warning text and whether applying it is
        /// destructive.
        /// </summary>
        public List<(string FirmwareNumber, string Warning, bool Destructive)> FirmwareUpdates = new();

        public string PhysicalDevice;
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

        public override string ToString()
        {
            // An update ("2.1", "Backup first", true) prints as "2.1 → Backup first
            // (destructive)", and an empty list prints as [none]. PhysicalDevice and Health are
            // left out of the output.
            var updates = FirmwareUpdates.Count > 0
                ? string.Join(", ", FirmwareUpdates.Select(fu => $"{fu.FirmwareNumber} → {fu.Warning}{(fu.Destructive ? " (destructive)" : "")}"))
                : "none";

            var properties = new Dictionary<string, object>
            {
                ["Identifier"] = Identifier,
                ["MediaType"] = MediaType,
                ["CardType"] = CardType,
                ["CardGeneration"] = CardGeneration,
                ["FirmwareVersion"] = FirmwareVersion,
                ["FirmwareUpdates"] = $"[{updates}]"
            };

            // A null field prints as the word null.
            return string.Join(", ", properties.Select(kvp => $"{kvp.Key}: {kvp.Value ?? "null"}"));
        }
    }
}
