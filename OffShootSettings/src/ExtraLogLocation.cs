namespace OffShootSettings.Setting
{
    /// <summary>
    /// A folder that receives a copy of every transfer log and JSON log. Empty means no extra copy.
    /// </summary>
    internal class ExtraLogLocation : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsString<T>();

            return base.GetRegistryValue<T>((T)Convert.ChangeType(string.Empty, typeof(T)));
        }
    }
}
