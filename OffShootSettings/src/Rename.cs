/*
 * Handles a single string registry value named "Pattern", chosen by a setting detail compared
 * after upper-casing. Reads, writes and deletes each reject a blank detail and send any other
 * detail to ThrowArgumentException. All storage goes through the SpecificSettingBase helpers, and
 * the class has no fields.
 */
namespace OffShootSettings.Setting
{
    public class Rename : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpper() == "PATTERN")
            {
                // Reads apply no type check: the empty-string fallback is converted to T before
                // the call, so T must accept that conversion.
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

                // Null becomes an empty string written with T fixed to string, so the base writer
                // is not handed null.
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
