/*
 * Maps case-insensitive setting names for licensing onto stored values through base-class helpers.
 * GetValue reads each value with its own default, SetValue checks T and then writes, and
 * DeleteValue removes stored values. The three methods accept different key sets: ten for reading,
 * five for writing and three for deleting; any other name goes to ThrowArgumentException.
 * ProgressState is stored as an int but exposed as LicenseProgressState. CheckInterval and
 * DeactivationGracePeriod go through the release-type helpers and instance fields rather than
 * plain registry calls.
 */
using System;
using OffShootSettings.utilities;
using Resources.Types;

namespace OffShootSettings.Setting;

class License : SpecificSettingBase
{
    /// <summary>
    /// Starting value of 300 passed to GetValueForReleaseType for CHECKINTERVAL.
    /// SetValueForReleaseType gets it by ref, so it can replace this value on the instance.
    /// </summary>
    private int _checkInterval = 300;
    /// <summary>
    /// Same pattern as _checkInterval, used for DEACTIVATIONGRACEPERIOD.
    /// </summary>
    private int _deactivationGracePeriod = 300;

    /// <summary>
    /// Gets the current setting value.
    /// </summary>
    /// <param name="settingDetail">The string that decides which object to get.</param>
    public override T GetValue<T>(string settingDetail)
    {
        if (string.IsNullOrWhiteSpace(settingDetail))
        {
            throw new ArgumentException("The provided string is empty");
        }

        // Uppercasing makes matching case-insensitive, so "progressState" and "PROGRESSSTATE"
        // select the same case.
        switch (settingDetail.ToUpper())
        {
            case "PROGRESSSTATE":
                // Any T other than LicenseProgressState breaks out of the switch to the final
                // string-based conversion at the end of the method.
                if (!typeof(T).Equals(typeof(LicenseProgressState)))
                {
                    break;
                }
                // Reads the stored int, using the enum's default cast to int as the fallback. It
                // casts that int to LicenseProgressState, then converts the result to T, which is
                // LicenseProgressState at this point.
                return (T)Convert.ChangeType( (LicenseProgressState)GetRegistryValueSpecialization<int>((int)default(LicenseProgressState), "ProgressState"), typeof(T));
            case "VERSION":
                // The fallback is an empty string converted to T, so this call needs a T that
                // string converts to. For T of string, a missing Version yields "".
                return GetRegistryValueSpecialization((T)Convert.ChangeType(string.Empty, typeof(T)), "Version");
            case "EMAIL":
                return GetRegistryValueSpecialization((T)Convert.ChangeType(string.Empty, typeof(T)), "Email");
            case "APISERVER":
                return GetRegistryValueSpecialization((T)Convert.ChangeType("https://vendor.example", typeof(T)), "ApiServer");
            case "LMAPISERVER":
                return GetRegistryValueSpecialization((T)Convert.ChangeType("RELEASE", typeof(T)), "LmApiServer");
            case "INFORMATION":
                return GetRegistryValueSpecialization((T)Convert.ChangeType(string.Empty, typeof(T)), "Information");
            case "HEDGESTORE":
                return GetRegistryValueSpecialization((T)Convert.ChangeType("https://store.vendor.example", typeof(T)), "HedgeStore");
            case "HEDGELICENSEMANAGER":
                return GetRegistryValueSpecialization((T)Convert.ChangeType("RELEASE", typeof(T)), "HedgeLicenseManager");
            case "CHECKINTERVAL":
                return GetValueForReleaseType<T>(_checkInterval, "CheckInterval");
            case "DEACTIVATIONGRACEPERIOD":
                return GetValueForReleaseType<T>(_deactivationGracePeriod, "DeactivationGracePeriod");
            default:
                ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                break;
        }
        // Reached when PROGRESSSTATE was requested with a mismatched T.
        return (T)Convert.ChangeType(string.Empty, typeof(T));
    }

    /// <summary>
    /// Sets a new value in the setting.
    /// </summary>
    /// <param name="newValue">The new value.</param>
    /// <param name="settingDetail">The string that decides which property to change.</param>
    public override void SetValue<T>(T newValue,string settingDetail)
    {
        if (string.IsNullOrWhiteSpace(settingDetail))
        {
            throw new ArgumentException("The provided string is empty");
        }

        switch (settingDetail.ToUpper())
        {
            case "PROGRESSSTATE":
                // The enum is stored as its integer value through Convert.ToInt32, which matches
                // the int that GetValue reads back.
                ValidateIsOfType<T>(typeof(LicenseProgressState));
                SetRegistryKeyValue(Convert.ToInt32(newValue), "ProgressState");
                break;
            case "VERSION":
                ValidateIsOfType<T>(typeof(string));
                SetRegistryKeyValue(newValue, "Version");
                break;
            case "EMAIL":
                ValidateIsOfType<T>(typeof(string));
                SetRegistryKeyValue(newValue, "Email");
                break;
            case "CHECKINTERVAL":
                ValidateIsOfType<T>(typeof(int));
                // Passing the field by ref lets the helper update _checkInterval, which later
                // GetValue calls then use.
                SetValueForReleaseType(newValue, ref _checkInterval, "CheckInterval");
                break;
             case "DEACTIVATIONGRACEPERIOD":
                ValidateIsOfType<T>(typeof(int));
                SetValueForReleaseType(newValue, ref _deactivationGracePeriod, "DeactivationGracePeriod");
                break;
            default:
                ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                break;
        }
    }
    /// <summary>
    /// Deletes given settings
    /// </summary>
    /// <param name="settingDetail">The setting more specific information.</param>
    public override void DeleteValue(string settingDetail)
    {
        if (string.IsNullOrWhiteSpace(settingDetail))
        {
            throw new ArgumentException("The provided string is empty");
        }

        // Deletion covers only ProgressState, Version and Information. Names such as EMAIL or
        // CHECKINTERVAL go to the default case.
        switch (settingDetail.ToUpper())
        {
            case "PROGRESSSTATE":
                DeleteRegistryKeyValue("ProgressState");
                break;
            case "VERSION":
                DeleteRegistryKeyValue("Version");
                break;
            case "INFORMATION":
                DeleteRegistryKeyValue("Information");
                break;
            default:
                ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                break;
        }
    }
}
