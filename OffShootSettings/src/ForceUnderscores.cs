namespace OffShootSettings.Setting
{
    /// <summary>
    /// When on, log and integration file names have every run of non-alphanumeric characters
    /// replaced by one underscore.
    /// </summary>
    internal class ForceUnderscores : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsBoolean<T>();

            return base.GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
        }
    }
}
