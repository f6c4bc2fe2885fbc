using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// The file filter rules of the organize settings, as JSON; empty for none.
  /// </summary>
  internal class FilterRules : SpecificSettingBase
  {
    public override T GetValue<T>()
    {
      ValidateIsString<T>();
      return GetRegistryValue<T>((T)Convert.ChangeType(string.Empty, typeof(T)));
    }

    public override void SetValue<T>(T newValue)
    {
      ValidateIsString<T>();
      SetRegistryKeyValue(newValue?.ToString() ?? string.Empty);
    }

    public override void DeleteValue()
    {
      DeleteRegistryKeyValue();
    }
  }
}
