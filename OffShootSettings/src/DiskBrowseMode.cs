using System;

namespace OffShootSettings.Setting;

public class DiskBrowseMode : SpecificSettingBase
{
  /// <summary>
  /// Returns the value related to the setting
  /// </summary>
  public override T GetValue<T>()
  {
    ValidateIsOfType<T>(typeof(Resources.Types.DiskBrowseMode));
    // The mode is stored as an int, and an absent value gives mode 0.
    var aMode = (Resources.Types.DiskBrowseMode)GetRegistryValue<int>(0);
    return (T)Convert.ChangeType((Resources.Types.DiskBrowseMode)aMode, typeof(T));
  }
  /// <summary>
  /// Stores the setting value
  /// </summary>
  public override void SetValue<T>(T newValue)
  {
    ValidateIsOfType<T>(typeof(Resources.Types.DiskBrowseMode));
    // Writes the enum's underlying integer so that reading it back as an int round-trips.
    SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)));
  }
}
