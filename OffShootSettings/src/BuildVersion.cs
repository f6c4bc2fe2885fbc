using System;

namespace OffShootSettings.Setting
{
  internal class BuildVersion : SpecificSettingBase
  {
    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>()
    {
      ValidateIsString<T>();
      // This default is used only when no build version has been stored yet.
      return GetRegistryValue<T>((T)Convert.ChangeType((string)"17.0 (500)", typeof(T)));
    }
    /// <summary>
    /// Stores the setting value
    /// </summary>
    public override void SetValue<T>(T newValue)
    {
      // Only string values are accepted before writing.
      ValidateIsString(newValue);
      SetRegistryKeyValue(newValue);
    }
  }
}
