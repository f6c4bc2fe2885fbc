/*
 * Reads, writes and clears two boolean opt-out flags kept as named registry values under this
 * setting, chosen by a detail string. GetValue and SetValue both upper-case the detail, so "hfs"
 * and "HFS" reach the same value, while the stored names keep their own casing. DeleteValue takes
 * no detail and removes its values in one call.
 */
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using System;

namespace OffShootSettings.Setting
{
  internal class AlertOptOut : SpecificSettingBase
  {

    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "HFS":
          // The default false goes through Convert.ChangeType, so T must accept a bool; for T =
          // int it becomes 0.
          return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "HFS");
        case "RESETDISKS":
          return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "ResetDisks");
      }
      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
      // Gives this path the return value the compiler requires; an unknown detail is reported by
      // ThrowArgumentException above.
      return (T)Convert.ChangeType(string.Empty, typeof(T));
    }
    /// <summary>
    /// Stores the setting value
    /// </summary>
    public override void SetValue<T>(T newValue, string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "HFS":
          ValidateIsOfType<T>(typeof(bool));
          SetRegistryKeyValue(newValue, "HFS");
          return;
        case "RESETDISKS":
          ValidateIsOfType<T>(typeof(bool));
          SetRegistryKeyValue(newValue, "ResetDisks");
          return;
      }
      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
    /// <summary>
    /// Remove the opt out related to the setting
    /// </summary>
    public override void DeleteValue()
    {
      DeleteRegistryKeyValue("HFS");
      DeleteRegistryKeyValue("ResetDisks");
      DeleteRegistryKeyValue("OrganizeAlert");
    }
  }
}
