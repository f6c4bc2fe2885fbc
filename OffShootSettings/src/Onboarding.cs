/*
 * Manages three onboarding registry values picked by a setting detail compared in upper case: a
 * string WhatsNewVersion and two booleans, OffShootFirstLaunch and
 * HasReviewedVerificationSettings. Get, set and delete share the same three names and the same
 * order of work: reject a null, empty or whitespace detail, match the detail, then call a base
 * registry helper with the exact value name. Reads and writes check T against the value's kind
 * before touching the registry.
 */
namespace OffShootSettings.Setting
{
    internal class Onboarding : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "WHATSNEWVERSION":
                    // The type check runs before the fallback is built, so the empty string is
                    // converted to T only once the check has returned.
                    base.ValidateIsString<T>();
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)),
                        "WhatsNewVersion");

                case "OFFSHOOTFIRSTLAUNCH":
                    base.ValidateIsBoolean<T>();
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)),
                        "OffShootFirstLaunch");

                case "HASREVIEWEDVERIFICATIONSETTINGS":
                    base.ValidateIsBoolean<T>();
                    // Unlike the first-launch flag, this flag falls back to true.
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)),
                        "HasReviewedVerificationSettings");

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
                case "WHATSNEWVERSION":
                    base.ValidateIsString<T>();
                    base.SetRegistryKeyValue<T>(newValue, "WhatsNewVersion");
                    return;

                case "OFFSHOOTFIRSTLAUNCH":
                    // This overload of the boolean check takes no value, so only T is inspected
                    // before newValue is written.
                    base.ValidateIsBoolean<T>();
                    base.SetRegistryKeyValue<T>(newValue, "OffShootFirstLaunch");
                    return;

                case "HASREVIEWEDVERIFICATIONSETTINGS":
                    base.ValidateIsBoolean<T>();
                    base.SetRegistryKeyValue<T>(newValue, "HasReviewedVerificationSettings");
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
                case "WHATSNEWVERSION":
                    DeleteRegistryKeyValue("WhatsNewVersion");
                    return;

                case "OFFSHOOTFIRSTLAUNCH":
                    DeleteRegistryKeyValue("OffShootFirstLaunch");
                    return;

                case "HASREVIEWEDVERIFICATIONSETTINGS":
                    DeleteRegistryKeyValue("HasReviewedVerificationSettings");
                    return;

                // The match works on the upper-cased detail, while DeleteRegistryKeyValue still
                // receives the mixed-case value name, so callers may pass any casing.
                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }
    }
}
