/*
 * Keeps a stored current date and an hour offset as registry values under this setting, chosen by
 * a case-insensitive detail string. The date is saved as dd-MM-yyyy text with the invariant
 * culture and parsed back the same way. The offset is saved as a whole number of hours and read
 * back as a TimeSpan.
 */
using System;
using System.Globalization;

namespace OffShootSettings.Setting
{
  internal class Date : SpecificSettingBase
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
        case "CURRENT":
          // DateTime.Now is the fallback: if the stored text is empty or fails to parse, the empty
          // catch leaves it unchanged.
          var aDate = DateTime.Now;
          var aTime = aDate.TimeOfDay;
          try
          {
            var aDate1 = GetRegistryValueSpecialization<string>(string.Empty, "Current");
            if (!string.IsNullOrEmpty(aDate1))
            {
              aDate = DateTime.ParseExact(aDate1, "dd-MM-yyyy", CultureInfo.InvariantCulture);
              // Parsing gives midnight of the stored day, so the current time of day is added; a
              // stored day read at 14:30 returns that day at 14:30.
              aDate = aDate.Add(aTime);
            }
          }
          catch
          {
          }
          return (T)Convert.ChangeType(aDate, typeof(T));
        case "OFFSET":
          var aOffset = GetRegistryValueSpecialization<int>(default, "Offset");
          // A stored int of 3 becomes 03:00:00; with no stored value, the default 0 gives a zero
          // span.
          var aTimeOffset = new TimeSpan(aOffset, 0, 0);
          return (T)Convert.ChangeType(aTimeOffset, typeof(T));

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
        case "CURRENT":
          ValidateIsOfType<T>(typeof(DateTime));
          SetRegistryKeyValue(((DateTime)(object)newValue).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), "Current");
          return;
        case "OFFSET":
          ValidateIsOfType<T>(typeof(TimeSpan));
          // Only the Hours component is kept: 1.02:30:00 stores 2, so days and minutes are
          // dropped.
          SetRegistryKeyValue(TimeSpan.Parse(newValue.ToString()).Hours, "Offset");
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
      switch (settingDetail.ToUpper())
      {
        case "CURRENT":
          DeleteRegistryKeyValue("Current");
          return;
        case "OFFSET":
          DeleteRegistryKeyValue("Offset");
          return;
      }
      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }
  }
}
