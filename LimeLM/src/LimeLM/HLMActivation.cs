/*
 * Holds one activation record as plain settable properties, and prints all of them as one
 * comma-separated line.
 */
using System;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class HLMActivation
    {
        public string Id { get; set; }
        public string Ip { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTime CreatedAt { get; set; }

        public override string ToString()
        {
            // Null strings print as the literal null, so a missing value is visible.
            var id = Id?.ToString() ?? "null";
            var ip = Ip?.ToString() ?? "null";
            var name = Name?.ToString() ?? "null";
            var type = Type?.ToString() ?? "null";
            // CreatedAt cannot be null and uses the current culture's default format.
            var createdAt = CreatedAt.ToString();

            return $"Id = {id}, Ip = {ip}, Name = {name}, Type = {type}, CreatedAt = {createdAt}";
        }
    }
}
