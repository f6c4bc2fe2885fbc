/*
 * Exposes a boolean registry setting through SpecificSettingBase, checking that T is boolean on
 * both read and write and passing false as the read fallback.
 */
namespace OffShootSettings.Setting
{
    internal class MoveEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsBoolean<T>();

            return base.GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {
            base.ValidateIsBoolean<T>(newValue);

            base.SetRegistryKeyValue<T>(newValue);
        }
    }
}
