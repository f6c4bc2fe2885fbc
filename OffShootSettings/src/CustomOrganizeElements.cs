using System;

namespace OffShootSettings.Setting;

public class CustomOrganizeElements : SpecificSettingBase
{
  /// <summary>
  /// Returns the value related to the setting
  /// </summary>
  public override T GetValue<T>()
  {
    ValidateIsString<T>();
    // An absent value reads back as an empty string.
    return GetRegistryValue((T)Convert.ChangeType((string)string.Empty, typeof(T)));
  }
  /// <summary>
  /// Stores the setting value
  /// </summary>
  public override void SetValue<T>(T newValue)
  {
    // Only the type argument is checked here, not the value.
    ValidateIsString<T>();
    SetRegistryKeyValue(newValue);
  }
}
