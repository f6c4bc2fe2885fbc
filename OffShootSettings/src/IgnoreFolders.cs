using Resources.Types;
using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// Which source folders are left out of the copy: none, the empty ones, or all (flattened).
  /// </summary>
  internal class IgnoreFolders : SpecificSettingBase
  {
    public override T GetValue<T>()
    {
      ValidateIsOfType<T>(typeof(IgnoreFoldersType));
      // Stored as the enum's integer; none by default.
      var aType = (IgnoreFoldersType)GetRegistryValue<int>((int)IgnoreFoldersType.OFF);
      return (T)Convert.ChangeType(aType, typeof(T));
    }

    public override void SetValue<T>(T newValue)
    {
      ValidateIsOfType<T>(typeof(IgnoreFoldersType));
      SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)));
    }

    public override void DeleteValue()
    {
      DeleteRegistryKeyValue();
    }
  }
}
