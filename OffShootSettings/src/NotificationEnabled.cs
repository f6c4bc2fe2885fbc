/*
 * Wraps a boolean registry setting in SpecificSettingBase, validating that T is boolean before
 * each read or write, with true as the fallback on reads.
 */
namespace OffShootSettings.Setting
{
    internal class NotificationEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsBoolean<T>();

            return base.GetRegistryValue<T>((T)Convert.ChangeType(true, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {
            base.ValidateIsBoolean<T>(newValue);

            base.SetRegistryKeyValue<T>(newValue);
        }
    }
}
