using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// Cloud storage: how many parts of an upload go at once ("Concurrency") and how large each is
  /// ("PartSize", 5 MiB, the S3 minimum); under any other detail, the buckets of that provider as
  /// a JSON list.
  /// </summary>
  internal class CloudIntegration : SpecificSettingBase
  {
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "CONCURRENCY":
          ValidateIsOfType<T>(typeof(int));
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(10, typeof(T)), "Concurrency");
        case "PARTSIZE":
          ValidateIsOfType<T>(typeof(int));
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(5242880, typeof(T)), "PartSize");
      }

      ValidateIsString<T>();
      return GetRegistryValueSpecialization<T>((T)Convert.ChangeType("[]", typeof(T)), settingDetail);
    }

    public override void SetValue<T>(T newValue, string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "CONCURRENCY":
        case "PARTSIZE":
          ValidateIsOfType<T>(typeof(int));
          SetRegistryKeyValue(newValue, settingDetail);
          return;
      }

      ValidateIsString<T>();
      SetRegistryKeyValue(newValue?.ToString() ?? "[]", settingDetail);
    }
  }
}
