/*
 * Stores the iconik integration settings: a boolean Enabled switch (default false) and the string
 * details Destinations, Extensions and Elements (default empty). Details are matched
 * case-insensitively and written under fixed mixed-case names. Reads and writes validate T, and
 * only Elements can be deleted. Unknown details go to ThrowArgumentException.
 */
namespace OffShootSettings.Setting
{
    /// <summary>
    /// The iconik integration of the Integrations tab: whether it is on, the destinations and file extensions it
    /// applies to (match patterns) and the metadata elements (organize tags) it sends.
    /// </summary>
    internal class Iconik : SpecificSettingBase
    {
        /// <summary>
        /// T is checked per detail before Convert.ChangeType builds the default, so a wrong T is
        /// refused by the validation step rather than by the conversion.
        /// </summary>
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            // The upper-cased match means "enabled" and "Enabled" reach the same case, and both
            // read the value named "Enabled".
            switch (settingDetail.ToUpper())
            {
                case "ENABLED":
                    ValidateIsBoolean<T>();
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "Enabled");

                case "DESTINATIONS":
                    ValidateIsString<T>();
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Destinations");

                case "EXTENSIONS":
                    ValidateIsString<T>();
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Extensions");

                case "ELEMENTS":
                    ValidateIsString<T>();
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Elements");

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return (T)Convert.ChangeType(string.Empty, typeof(T));
            }
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "ENABLED":
                    ValidateIsBoolean<T>();
                    SetRegistryKeyValue(newValue, "Enabled");
                    return;

                case "DESTINATIONS":
                    ValidateIsString<T>();
                    // The three string details write newValue as passed, and the type check above
                    // requires a string T.
                    SetRegistryKeyValue(newValue, "Destinations");
                    return;

                case "EXTENSIONS":
                    ValidateIsString<T>();
                    SetRegistryKeyValue(newValue, "Extensions");
                    return;

                case "ELEMENTS":
                    ValidateIsString<T>();
                    SetRegistryKeyValue(newValue, "Elements");
                    return;

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }

        /// <summary>
        /// Only Elements can be deleted. Every other detail, valid for reading and writing or not,
        /// goes to ThrowArgumentException.
        /// </summary>
        public override void DeleteValue(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                // Removes the stored metadata list, so the next read returns the empty default for
                // Elements.
                case "ELEMENTS":
                    DeleteRegistryKeyValue("Elements");
                    return;

                // The same path covers Enabled, Destinations and Extensions: deleting them is not
                // supported here.
                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }
    }
}
