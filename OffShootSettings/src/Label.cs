/*
 * Reads, writes and deletes one string registry value named "Pattern", chosen by a setting detail
 * that is matched after upper-casing, so "pattern" and "Pattern" both select it. Each method first
 * rejects a null, empty or whitespace detail, then calls a SpecificSettingBase registry helper,
 * and any other detail goes to ThrowArgumentException. The class keeps no state of its own.
 */
namespace OffShootSettings.Setting
{
    public class Label : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpper() == "PATTERN")
            {
                // The empty-string fallback is converted to T before the read, and no type check
                // runs first, so T must accept a conversion from an empty string.
                return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Pattern");
            }

            ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");

            return (T)Convert.ChangeType(string.Empty, typeof(T));
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpper() == "PATTERN")
            {
                base.ValidateIsOfType<T>(typeof(string));

                // A null pattern is stored as an empty string with T fixed to string, so the base
                // writer is not handed null.
                if (newValue == null)
                {
                    base.SetRegistryKeyValue<string>(string.Empty, "Pattern");
                    return;
                }

                base.SetRegistryKeyValue<T>(newValue, "Pattern");
                return;
            }

            ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
        }

        public override void DeleteValue(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpper() == "PATTERN")
            {
                DeleteRegistryKeyValue("Pattern");
                return;
            }

            ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
        }
    }
}
