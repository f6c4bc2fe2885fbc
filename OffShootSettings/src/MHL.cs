/*
 * Stores an MHLType setting as an int registry value: writes pass the enum through
 * Convert.ToInt32, and reads cast the stored int (fallback 0) back to MHLType before
 * Convert.ChangeType, which does not turn an int into an enum type.
 */
namespace OffShootSettings.Setting
{
    public class MHL : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsOfType<T>(typeof(Resources.Types.MHLType));

            return (T)Convert.ChangeType((Resources.Types.MHLType)base.GetRegistryValue<int>(0), typeof(T));
        }

        public override void SetValue<T>(T newValue)
        {
            base.ValidateIsOfType<T>(typeof(Resources.Types.MHLType));

            base.SetRegistryKeyValue<int>(Convert.ToInt32(newValue));
        }
    }
}
