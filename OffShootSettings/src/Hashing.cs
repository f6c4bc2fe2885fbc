/*
 * Reads and writes the checksum settings by detail name, matched case-insensitively. HashType and
 * LegacyType are enums stored as integers. They default to XXH64 and MD5 and are cast back to the
 * enum on read. LegacyEnabled defaults to false, while ReadHashing, WriteHashing and Verification
 * default to true. DeleteValue removes a value by the name given.
 */
using Resources.Types;
using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// The checksum a transfer makes (xxHash64 unless set), the legacy checksums made beside it,
  /// whether the read and the written streams are hashed, and whether copies are verified.
  /// </summary>
  internal class Hashing : SpecificSettingBase
  {
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "HASHTYPE":
          // T must be HashTypeEnum itself. The lookup is made as int, and Convert.ChangeType hands
          // the enum back unchanged because the value already has type T.
          ValidateIsOfType<T>(typeof(HashTypeEnum));
          // Stored as the enum's integer.
          var aHashType = (HashTypeEnum)GetRegistryValueSpecialization<int>((int)HashTypeEnum.XXH64, "HashType");
          return (T)Convert.ChangeType(aHashType, typeof(T));
        case "LEGACYENABLED":
          ValidateIsBoolean<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "LegacyEnabled");
        case "LEGACYTYPE":
          ValidateIsOfType<T>(typeof(LegacychecksumType));
          // Same pattern as HashType: the value is read as an int with MD5's integer as default,
          // then cast to LegacychecksumType.
          var aLegacyType = (LegacychecksumType)GetRegistryValueSpecialization<int>((int)LegacychecksumType.MD5, "LegacyType");
          return (T)Convert.ChangeType(aLegacyType, typeof(T));
        case "READHASHING":
          ValidateIsBoolean<T>();
          // ReadHashing and WriteHashing default to true, so both streams are hashed unless a
          // stored value turns one off.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "ReadHashing");
        case "WRITEHASHING":
          ValidateIsBoolean<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "WriteHashing");
        case "VERIFICATION":
          // The Advanced tab's verification switch; on unless turned off.
          ValidateIsBoolean<T>();
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "Verification");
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
        case "HASHTYPE":
          ValidateIsOfType<T>(typeof(HashTypeEnum));
          // The enum goes through Convert.ChangeType to its integer, the form the read path casts
          // back from. For example, XXH64 is written as (int)XXH64.
          SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)), "HashType");
          return;
        case "LEGACYENABLED":
          ValidateIsBoolean<T>();
          SetRegistryKeyValue(newValue, "LegacyEnabled");
          return;
        case "LEGACYTYPE":
          ValidateIsOfType<T>(typeof(LegacychecksumType));
          SetRegistryKeyValue((int)Convert.ChangeType(newValue, typeof(int)), "LegacyType");
          return;
        case "READHASHING":
          ValidateIsBoolean<T>();
          SetRegistryKeyValue(newValue, "ReadHashing");
          return;
        case "WRITEHASHING":
          ValidateIsBoolean<T>();
          SetRegistryKeyValue(newValue, "WriteHashing");
          return;
        case "VERIFICATION":
          ValidateIsBoolean<T>();
          SetRegistryKeyValue(newValue, "Verification");
          return;
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }

    /// <summary>
    /// settingDetail is passed through without the case check or name mapping above, so the
    /// caller's spelling names the value removed.
    /// </summary>
    public override void DeleteValue(string settingDetail)
    {
      DeleteRegistryKeyValue(settingDetail);
    }
  }
}
