/*
 * Stores a QueuingType setting as an int registry value; reads cast the stored int (fallback 0) to
 * the enum before Convert.ChangeType, because ChangeType does not turn an int into an enum type.
 */
namespace OffShootSettings.Setting
{
    public class Queuing : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsOfType<T>(typeof(Resources.Types.QueuingType));
            
            return (T)Convert.ChangeType(
                (Resources.Types.QueuingType)base.GetRegistryValue<int>(0), typeof(T));
        }

        public override void SetValue<T>(T newValue)
        {
            base.ValidateIsOfType<T>(typeof(Resources.Types.QueuingType));

            base.SetRegistryKeyValue<int>(Convert.ToInt32(newValue));
        }
    }
}
