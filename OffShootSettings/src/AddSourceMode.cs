using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;

#nullable enable
namespace OffShootSettings.Setting
{
  internal class AddSourceMode : SpecificSettingBase
  {
    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>()
    {
      ValidateIsOfType<T>(typeof(Resources.Types.AddSourceMode));
      // The mode is stored as an int, read with 0 when the value is absent, then cast to the enum
      // type.
      var aMode = GetRegistryValue<int>(0);
      return (T)Convert.ChangeType((Resources.Types.AddSourceMode)aMode, typeof(T));
    }
    /// <summary>
    /// Stores the setting value
    /// </summary>
    public override void SetValue<T>(T newValue)
    {
      ValidateIsOfType<T>(typeof(Resources.Types.AddSourceMode));
      // Writes the enum's underlying integer so that reading it back as an int round-trips.
      SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)));
    }
  }
}
