/*
 * Keeps two string registry values, Sources and Destinations, addressed by a setting detail
 * matched after upper-casing. Reads pass an empty-string fallback and apply no type check. Writes
 * require T to be string, and deletes remove the named value. Every method rejects a blank detail
 * before matching and sends unknown details to ThrowArgumentException.
 */
namespace OffShootSettings.Setting
{
    internal class Recent : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "SOURCES":
                    // With no type check on reads, T must accept Convert.ChangeType from an empty
                    // string, because that fallback is built before the registry is read.
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)),
                        "Sources");

                case "DESTINATIONS":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)),
                        "Destinations");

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
                case "SOURCES":
                    // Writes, unlike reads, check that T is string before calling the base writer.
                    base.ValidateIsString<T>();
                    base.SetRegistryKeyValue<T>(newValue, "Sources");
                    return;

                case "DESTINATIONS":
                    base.ValidateIsString<T>();
                    base.SetRegistryKeyValue<T>(newValue, "Destinations");
                    return;

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }

        public override void DeleteValue(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "SOURCES":
                    DeleteRegistryKeyValue("Sources");
                    return;

                case "DESTINATIONS":
                    DeleteRegistryKeyValue("Destinations");
                    return;

                default:
                    // The return after ThrowArgumentException matters only if that call comes
                    // back; the method then ends with nothing deleted.
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }
    }
}
