/*
 * Holds one device entry whose Id is read from the JSON key device_id, and prints it as one line.
 */
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class HLMDevice
    {
        [JsonProperty("device_id")]
        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            var id = Id?.ToString() ?? "null";
            var name = Name?.ToString() ?? "null";
            // HLMLicense.ToString joins these strings for its device list.
            return "Id = " + id + ", Name = " + name;
        }
    }
}
