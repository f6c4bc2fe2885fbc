using System;

namespace OffShootSettings.Setting
{
  internal class AutoEjectEnabled : SpecificSettingBase
  {
    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>()
    {
      ValidateIsBoolean<T>();
      // Defaults to false, so ejecting stays off until the user enables it.
      return GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
    }
    /// <summary>
    /// Stores the setting value
    /// </summary>
    public override void SetValue<T>(T newValue)
    {
      // The value is checked as a boolean before it is written.
      ValidateIsBoolean(newValue);
      SetRegistryKeyValue(newValue);
    }
  }
}
