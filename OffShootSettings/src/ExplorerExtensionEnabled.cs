namespace OffShootSettings.Setting
{
    /// <summary>
    /// Whether the Explorer context menu entries (ExplorerExtensionManager) are installed; the Integrations
    /// tab installs or removes them when it changes this.
    /// </summary>
    internal class ExplorerExtensionEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            base.ValidateIsBoolean<T>();

            // Off until the user turns the menu entries on.
            return base.GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {
            base.ValidateIsBoolean<T>(newValue);

            base.SetRegistryKeyValue<T>(newValue);
        }
    }
}
