/*
 * Holds one boolean registry value, MHL, addressed by the setting detail "MHL" matched with
 * invariant upper-casing, so the match does not depend on the current culture. Reads convert the
 * false fallback to T without a type check, and writes require T to be bool. Any other detail goes
 * to ThrowArgumentException, once a blank detail has been rejected.
 */
namespace OffShootSettings.Setting
{
    internal class Sidecar : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpperInvariant() == "MHL")
            {
                return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "MHL");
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

            if (settingDetail.ToUpperInvariant() == "MHL")
            {
                base.ValidateIsOfType<T>(typeof(bool));
                base.SetRegistryKeyValue<T>(newValue, "MHL");
                return;
            }

            ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
        }
    }
}
