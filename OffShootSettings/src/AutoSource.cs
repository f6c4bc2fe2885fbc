/*
 * Maps a case-insensitive detail string to one of three registry values under this setting: two
 * booleans and a semicolon-separated search pattern. Reads pass a per-value default converted to
 * T. Writes check the type for each case. The pattern write stores the default on null or empty
 * input, and otherwise passes the text through
 * CharacterFormatting.RemoveForbiddenFolderCharactersExceptWildCard before storing it.
 */
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;

namespace OffShootSettings.Setting
{
  internal class AutoSource : SpecificSettingBase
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
        case "RECENTENABLED":
          return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "RecentEnabled");
        case "ENABLED":
          return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "Enabled");
        case "SEARCHPATTERN":
          // SetValue writes this same literal back when an empty pattern arrives, so both places
          // must change together.
          return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType("UNTITLED\\DCIM;ARRI UDF;A*_*;B*_*;CANON\\CLIPS\\REEL*", typeof(T)), "SearchPattern");
      }
      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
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
        case "RECENTENABLED":
          ValidateIsOfType<T>(typeof(bool));
          SetRegistryKeyValue(newValue, "RecentEnabled");
          return;
        case "ENABLED":
          ValidateIsOfType<T>(typeof(bool));
          SetRegistryKeyValue(newValue, "Enabled");
          return;
        case "SEARCHPATTERN":
          ValidateIsOfType<T>(typeof(string));
          // The test uses newValue.ToString(), so an empty string stores the default pattern
          // instead of clearing the value.
          if (newValue == null || string.IsNullOrEmpty(newValue.ToString()))
            SetRegistryKeyValue("UNTITLED\\DCIM;ARRI UDF;A*_*;B*_*;CANON\\CLIPS\\REEL*", "SearchPattern");
          else
            SetRegistryKeyValue(CharacterFormatting.RemoveForbiddenFolderCharactersExceptWildCard(newValue.ToString(), true), "SearchPattern");
          return;
      }
      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
  }
}
