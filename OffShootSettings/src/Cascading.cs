/*
 * Exposes a single integer, Concurrency, chosen by a case-insensitive detail string; any other
 * detail goes to ThrowArgumentException.
 */
using System;

namespace OffShootSettings.Setting
{
  public class Cascading : SpecificSettingBase
  {

    /// <summary>
    /// Returns the value related to the setting
    /// </summary>
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      if (settingDetail.ToUpper() == "CONCURRENCY")
      {
        ValidateIsOfType<T>(typeof(int));
        // The value is read as an int with default 1 and then converted to T. T was checked to be
        // int, so the number is kept: a stored 4 returns 4.
        return (T)Convert.ChangeType(base.GetRegistryValueSpecialization<int>(1, "Concurrency"), typeof(T));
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
      if (settingDetail.ToUpper() == "CONCURRENCY")
      {
        ValidateIsOfType<T>(typeof(int));
        SetRegistryKeyValue(newValue, "Concurrency");
      }
      else
        ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
  }
}
