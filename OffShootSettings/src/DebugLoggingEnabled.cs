using System;

namespace OffShootSettings.Setting
{
  internal class DebugLoggingEnabled : SpecificSettingBase
  {
    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>()
    {
      ValidateIsBoolean<T>();
      return GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
    }

    /// <summary>
    /// Stores the setting value
    /// </summary>
    public override void SetValue<T>(T newValue)
    {
      ValidateIsBoolean(newValue);
      SetRegistryKeyValue(newValue);
    }
  }
}
