using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// The storages the user hid from the lists: their identifiers, separated by ';'. Empty shows
  /// every storage.
  /// </summary>
  internal class HideDisks : SpecificSettingBase
  {
    public override T GetValue<T>()
    {
      ValidateIsString<T>();
      return GetRegistryValue<T>((T)Convert.ChangeType(string.Empty, typeof(T)));
    }

    public override void SetValue<T>(T newValue)
    {
      ValidateIsString(newValue);
      SetRegistryKeyValue(newValue);
    }

    public override void DeleteValue()
    {
      DeleteRegistryKeyValue();
    }
  }
}
