/*
 * Stores checkpoint options as five registry values under this setting, chosen by a
 * case-insensitive detail string: two booleans, two enums and a search pattern. Enum values are
 * kept as int. Reads fetch an int, cast it to CheckpointMode or VerificationMode and convert it to
 * T, while writes convert the enum back to int. The pattern write mirrors the read default: null
 * or empty input stores that default, and other text is filtered by CharacterFormatting before it
 * is stored.
 */
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;

#nullable enable
namespace OffShootSettings.Setting
{
  internal class Checkpoint : SpecificSettingBase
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
        case "ENABLED":
          ValidateIsBoolean<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "Enabled");
        case "MODE":
          ValidateIsOfType<T>(typeof(CheckpointMode));
          // A missing value reads as 0. The int is cast without a range check, so any stored int
          // becomes a CheckpointMode, even one that no member names.
          var aMode = (CheckpointMode)GetRegistryValueSpecialization<int>(0, "Mode");
          return (T)Convert.ChangeType((CheckpointMode)aMode, typeof(T));
        case "AUTOENABLED":
          ValidateIsBoolean<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "AutoEnabled");
        case "AUTOENABLEDMODE":
          ValidateIsOfType<T>(typeof(VerificationMode));
          // The default here is 2 rather than 0, so an unset AutoEnabledMode reads as the
          // VerificationMode whose underlying value is 2.
          var aAutoMode = (VerificationMode)GetRegistryValueSpecialization<int>(2, "AutoEnabledMode");
          return (T)Convert.ChangeType((VerificationMode)aAutoMode, typeof(T));
        case "AUTOENABLEDSEARCHPATTERN":
          ValidateIsString<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType((string)"UNTITLED;ARRI UDF;A*_*;B*_*;CANON", typeof(T)), "AutoEnabledSearchPattern");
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
        case "ENABLED":
          ValidateIsBoolean<T>();
          SetRegistryKeyValue(newValue, "Enabled");
          return;
        case "MODE":
          ValidateIsOfType<T>(typeof(CheckpointMode));
          // Convert.ChangeType on an enum yields its underlying number, so a member with value 1
          // is stored as 1.
          SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)), "Mode");
          return;
        case "AUTOENABLED":
          ValidateIsBoolean<T>();
          SetRegistryKeyValue(newValue, "AutoEnabled");
          return;
        case "AUTOENABLEDMODE":
          ValidateIsOfType<T>(typeof(VerificationMode));
          SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)), "AutoEnabledMode");
          return;
        case "AUTOENABLEDSEARCHPATTERN":
          ValidateIsString<T>();
          // This is the same literal as the read default, so both must be changed together.
          if (newValue == null || string.IsNullOrEmpty(newValue.ToString()))
            SetRegistryKeyValue("UNTITLED;ARRI UDF;A*_*;B*_*;CANON", "AutoEnabledSearchPattern");
          else
            SetRegistryKeyValue(CharacterFormatting.RemoveForbiddenFolderCharactersExceptWildCard(newValue.ToString(), true), "AutoEnabledSearchPattern");
          return;
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
  }
}
