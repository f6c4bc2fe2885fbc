using System;

namespace OffShootSettings.Setting
{
  internal class BatchAddTransfers : SpecificSettingBase
  {
    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>()
    {
      ValidateIsBoolean<T>();
      // Defaults to true, so transfers are added as a batch until the user turns it off.
      return GetRegistryValue<T>((T)Convert.ChangeType(true, typeof(T)));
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
