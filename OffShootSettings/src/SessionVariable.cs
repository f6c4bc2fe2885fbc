/*
 * Keeps three session values in the registry by setting detail: the string SelectedPreset and the
 * booleans PresetsEnabled and ReviewVisible. Reads apply no type check and convert a fallback
 * literal (empty string, true, false) to T. Writes check the exact type first, and deletes cover
 * only SelectedPreset and ReviewVisible. Each method rejects a blank detail and sends unmatched
 * details, after upper-casing, to ThrowArgumentException.
 */
namespace OffShootSettings.Setting
{
    internal class SessionVariable : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "SELECTEDPRESET":
                    // The fallback is converted before the base read, so asking for T=bool here
                    // fails in Convert.ChangeType on the empty string, while T=string for
                    // PresetsEnabled gives the fallback "True".
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)),
                        "SelectedPreset");

                case "PRESETSENABLED":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "PresetsEnabled");

                case "REVIEWVISIBLE":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "ReviewVisible");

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
                case "SELECTEDPRESET":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "SelectedPreset");
                    return;

                case "PRESETSENABLED":
                    base.ValidateIsOfType<T>(typeof(bool));
                    base.SetRegistryKeyValue<T>(newValue, "PresetsEnabled");
                    return;

                case "REVIEWVISIBLE":
                    base.ValidateIsOfType<T>(typeof(bool));
                    // This call omits the base qualifier, which makes no difference because this
                    // class does not override SetRegistryKeyValue.
                    SetRegistryKeyValue<T>(newValue, "ReviewVisible");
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
                case "SELECTEDPRESET":
                    DeleteRegistryKeyValue("SelectedPreset");
                    return;

                case "REVIEWVISIBLE":
                    DeleteRegistryKeyValue("ReviewVisible");
                    return;

                default:
                    // PresetsEnabled has no delete case, so it lands here along with any unknown
                    // detail.
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }
    }
}
