/*
 * Reads and writes the Foolcat report settings by detail name, matched case-insensitively. Enabled
 * is a boolean defaulting to false. Destinations, ReportLocation, ReportName and ReportDescription
 * are strings defaulting to empty. Each access checks T against the detail's type first, and
 * unknown details go to ThrowArgumentException.
 */
using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// The Foolcat report made after a completed transfer: whether it is made, for which destinations
  /// (';'-separated patterns, empty for all), where, and its name and description patterns.
  /// </summary>
  internal class Foolcat : SpecificSettingBase
  {
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "ENABLED":
          ValidateIsBoolean<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "Enabled");
        case "DESTINATIONS":
        case "REPORTLOCATION":
        case "REPORTNAME":
        case "REPORTDESCRIPTION":
          ValidateIsString<T>();
          // The four string details share one branch. The value name passed on is settingDetail in
          // the caller's spelling, not the upper-cased match.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), settingDetail);
      }

      // This return only gives the method a value on every path.
      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
      return (T)Convert.ChangeType(string.Empty, typeof(T));
    }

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
        case "DESTINATIONS":
        case "REPORTLOCATION":
        case "REPORTNAME":
        case "REPORTDESCRIPTION":
          ValidateIsString<T>();
          // A null string is stored as empty, the same as the read default. For Destinations, that
          // means the report covers every destination.
          SetRegistryKeyValue(newValue?.ToString() ?? string.Empty, settingDetail);
          return;
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
  }
}
