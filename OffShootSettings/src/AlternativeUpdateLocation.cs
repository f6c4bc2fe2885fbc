using System;

namespace OffShootSettings.Setting
{
  internal class AlternativeUpdateLocation : SpecificSettingBase
  {
    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>()
    {
      ValidateIsString<T>();
      // With no stored value the default is null, so callers must handle a missing location.
      return GetRegistryValue<T>((T)Convert.ChangeType(null, typeof(T)));
    }
  }
}
