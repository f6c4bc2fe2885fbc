/*
 * Stores the folder pattern a source is copied into and the starting value of its source counter.
 * Details are matched case-insensitively and must be read and written as strings. Pattern defaults
 * to empty, Incrementer to "001". Unknown details go to ThrowArgumentException.
 */
using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// The folder a source is copied into on each destination ("Pattern", empty for the source name)
  /// and the counter its {Source Counter} variable starts from ("Incrementer").
  /// </summary>
  internal class FolderFormat : SpecificSettingBase
  {
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "PATTERN":
          ValidateIsString<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Pattern");
        case "INCREMENTER":
          ValidateIsString<T>();
          // Incrementer is kept as text, so its leading zeros and width survive. For example,
          // "001" stays three characters where an int would read back as 1.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType("001", typeof(T)), "Incrementer");
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
      return (T)Convert.ChangeType(string.Empty, typeof(T));
    }

    public override void SetValue<T>(T newValue, string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "PATTERN":
          ValidateIsString<T>();
          SetRegistryKeyValue(newValue?.ToString() ?? string.Empty, "Pattern");
          return;
        case "INCREMENTER":
          ValidateIsString<T>();
          // A null counter is stored as "001", the same as the read default, so clearing it
          // restarts the counter at "001".
          SetRegistryKeyValue(newValue?.ToString() ?? "001", "Incrementer");
          return;
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }

    /// <summary>
    /// settingDetail is passed through unchecked and unmapped, so the caller's spelling names the
    /// value deleted.
    /// </summary>
    public override void DeleteValue(string settingDetail)
    {
      DeleteRegistryKeyValue(settingDetail);
    }
  }
}
