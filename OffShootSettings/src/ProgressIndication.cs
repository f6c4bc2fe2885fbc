/*
 * Stores the Transfer progress setting, of enum type ProgressIndicationType, as an int registry
 * value selected by the detail "Transfer" in any case. Writes validate the enum type and store
 * Convert.ToInt32 of it. Reads cast the stored int (fallback 0) back to the enum before
 * Convert.ChangeType.
 */
namespace OffShootSettings.Setting
{
    internal class ProgressIndication : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpper() == "TRANSFER")
            {
                // When T is any type other than ProgressIndicationType, the Transfer branch skips
                // the read and falls to the final return, which converts an empty string to T; for
                // T=string that yields "" rather than the stored value.
                if (typeof(T).Equals(typeof(Resources.Types.ProgressIndicationType)))
                {
                    return (T)Convert.ChangeType(
                        (Resources.Types.ProgressIndicationType)base.GetRegistryValueSpecialization<int>(0,
                            "Transfer"), typeof(T));
                }
            }
            else
            {
                ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
            }

            return (T)Convert.ChangeType(string.Empty, typeof(T));
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpper() == "TRANSFER")
            {
                base.ValidateIsOfType<T>(typeof(Resources.Types.ProgressIndicationType));

                base.SetRegistryKeyValue<int>(Convert.ToInt32(newValue), "Transfer");
                return;
            }

            ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
        }
    }
}
