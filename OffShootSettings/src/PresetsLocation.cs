using System;
using System.IO;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// The folder the presets are loaded from and saved to; "Presets" in the app's data folder
  /// unless set.
  /// </summary>
  internal class PresetsLocation : SpecificSettingBase
  {
    public override T GetValue<T>()
    {
      ValidateIsString<T>();
      var aDefault = Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Presets");
      var aLocation = GetRegistryValue<string>(string.Empty);
      return (T)Convert.ChangeType(string.IsNullOrEmpty(aLocation) ? aDefault : aLocation, typeof(T));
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
