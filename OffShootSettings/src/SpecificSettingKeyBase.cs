/*
 * Reads, writes and deletes named values under HKEY_CURRENT_USER\Software\Hedge\{SettingName},
 * with the specialization string naming the value. Reads convert the stored data to the caller's
 * type. Writes choose the registry kind from the generic type, and deletion checks existence
 * first.
 */
using Microsoft.Win32;

namespace OffShootSettings.Setting;

public abstract class SpecificSettingKeyBase : SpecificSettingBase
{
    #region Registry Stuff

    protected T GetRegistryValueSpecialization<T>(T defaultValue, string specialization)
    {
        // A missing value yields defaultValue and a missing key yields null, which the ?? also
        // maps to defaultValue; ChangeType then converts, e.g. a stored DWORD 1 read as bool
        // becomes true.
        return (T)Convert.ChangeType(Registry.GetValue($@"HKEY_CURRENT_USER\Software\Hedge\{SettingName}",
            specialization, defaultValue) ?? defaultValue, typeof(T));
    }

    protected bool RegistryKeyExists(string specialization)
    {
        // With null as the default, a missing key and a missing value both read as null, so either
        // case returns false.
        return Registry.GetValue($@"HKEY_CURRENT_USER\Software\Hedge\{SettingName}",
            specialization, null) != null;
    }


    //Used to set values in the registry
    protected void SetRegistryKeyValue<T>(T registryValue,
        string specialization)
    {
        // bool and int share the DWORD kind.
        if (typeof(T).Equals(typeof(bool)) || typeof(T).Equals(typeof(int)))
        {
            _logger.Debug(
                $@"Updating {SettingName}\{specialization} to value {registryValue}");
            Registry.SetValue($@"HKEY_CURRENT_USER\Software\Hedge\{SettingName}",
                specialization, registryValue, RegistryValueKind.DWord);
        }
        else if (typeof(T).Equals(typeof(string)))
        {
            _logger.Debug(
                $@"Updating {SettingName}\{specialization} to value {registryValue}");
            Registry.SetValue($@"HKEY_CURRENT_USER\Software\Hedge\{SettingName}",
                specialization, registryValue, RegistryValueKind.String);
        }
        else if (typeof(T).Equals(typeof(byte[])))
        {
            _logger.Debug(
                $@"Updating {SettingName}\{specialization} to value {registryValue}");
            Registry.SetValue($@"HKEY_CURRENT_USER\Software\Hedge\{SettingName}",
                specialization, registryValue, RegistryValueKind.Binary);
        }
        else
            //This is what happens when the generic arguments passed in are not a string, bool, int or byte array
        {
            // Other types, e.g. long, are rejected before the registry is touched.
            throw new NotSupportedException(
                $@"This setting does not support type: {typeof(T)}");
        }
    }

    //deletes the value in the registry
    protected virtual void DeleteRegistryKeyValue(string specialization)
    {
        // DeleteValue throws when the value is absent, so the existence check comes first.
        if (RegistryKeyExists(specialization))
        {
            using var registryKey =
                Registry.CurrentUser.OpenSubKey(
                    $@"Software\Hedge\{SettingName}", true);
            registryKey?.DeleteValue(specialization);
        }
    }
}
#endregion
