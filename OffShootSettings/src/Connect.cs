/*
 * Handles connection options under this setting, chosen by a case-insensitive detail string: an
 * enabled flag, a client name and a release type. Reads supply a default for each value. Writes
 * accept only the flag and the client name, and DeleteValue accepts only the client name. Every
 * other detail is sent to ThrowArgumentException.
 */
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using System;

namespace OffShootSettings.Setting
{
  internal class Connect : SpecificSettingBase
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
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "Enabled");
        case "CLIENTNAME":
          // The default is taken from Environment.MachineName at each read rather than fixed, so
          // it follows the current host.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(System.Environment.MachineName, typeof(T)), "ClientName");
        case "RELEASETYPE":
          // The default is the enum member's name as a string, so T must be convertible from
          // string; no type check runs before this read.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(ReleaseTypeEnum.release.ToString(), typeof(T)), "ReleaseType");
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
          ValidateIsOfType<T>(typeof(bool));
          SetRegistryKeyValue(newValue, "Enabled");
          return;
        case "CLIENTNAME":
          ValidateIsOfType<T>(typeof(string));
          SetRegistryKeyValue(newValue, "ClientName");
          return;
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
    /// <summary>
    /// Delete the value related to the setting
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public override void DeleteValue(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      // Only CLIENTNAME can be removed; the ENABLED and RELEASETYPE details reach
      // ThrowArgumentException here.
      if (settingDetail.ToUpper() == "CLIENTNAME")
        DeleteRegistryKeyValue("ClientName");
      else
        ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
  }
}
