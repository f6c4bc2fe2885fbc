using FenleNex.Win.SharedDependencies.UpdateController.Types;
using log4net;
using Microsoft.Win32;

namespace OffShootSettings.Setting;

/// <summary>
/// Base of every setting: the setting's values live under HKEY_CURRENT_USER\Software\Hedge\&lt;SettingName&gt;,
/// a plain setting in the key's default value and each specialization (setting detail) in a value of its own name.
/// A setting overrides the accessors it supports; the others refuse.
/// </summary>
public abstract class SpecificSettingBase
{
    protected static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// The class name, which is also the registry key name and the start of the provider's flat keys.
    /// </summary>
    public string SettingName => GetType().Name;

    private string KeyName => $@"HKEY_CURRENT_USER\Software\Hedge\{SettingName}";

    #region Interface

    public virtual T GetValue<T>()
    {
        throw new NotSupportedException($"{SettingName} has no value without a setting detail");
    }

    public virtual T GetValue<T>(string settingDetail)
    {
        throw new NotSupportedException($"{SettingName} has no setting details");
    }

    public virtual void SetValue<T>(T newValue)
    {
        throw new NotSupportedException($"{SettingName} has no value without a setting detail");
    }

    public virtual void SetValue<T>(T newValue, string settingDetail)
    {
        throw new NotSupportedException($"{SettingName} has no setting details");
    }

    public virtual void DeleteValue()
    {
        throw new NotSupportedException($"{SettingName} can not be deleted");
    }

    public virtual void DeleteValue(string settingDetail)
    {
        throw new NotSupportedException($"{SettingName} can not be deleted");
    }

    #endregion

    #region Registry Stuff

    protected T GetRegistryValue<T>(T defaultValue)
    {
        return GetRegistryValueSpecialization(defaultValue, string.Empty);
    }

    protected T GetRegistryValueSpecialization<T>(T defaultValue, string specialization)
    {
        // A missing key or value gives the default; a stored DWord becomes a bool again here.
        return (T)Convert.ChangeType(Registry.GetValue(KeyName, specialization, defaultValue) ?? defaultValue, typeof(T));
    }

    protected void SetRegistryKeyValue<T>(T registryValue)
    {
        SetRegistryKeyValue(registryValue, string.Empty);
    }

    protected void SetRegistryKeyValue<T>(T registryValue, string specialization)
    {
        // bool and int are stored as a DWord, string as REG_SZ and byte[] as REG_BINARY.
        RegistryValueKind valueKind;
        if (typeof(T).Equals(typeof(bool)) || typeof(T).Equals(typeof(int)))
            valueKind = RegistryValueKind.DWord;
        else if (typeof(T).Equals(typeof(string)))
            valueKind = RegistryValueKind.String;
        else if (typeof(T).Equals(typeof(byte[])))
            valueKind = RegistryValueKind.Binary;
        else
            throw new NotSupportedException($@"This setting does not support type: {typeof(T)}");

        _logger.Debug($@"Updating {SettingName}\{specialization} to value {registryValue}");
        Registry.SetValue(KeyName, specialization, registryValue, valueKind);
    }

    protected void DeleteRegistryKeyValue()
    {
        DeleteRegistryKeyValue(string.Empty);
    }

    protected virtual void DeleteRegistryKeyValue(string specialization)
    {
        // DeleteValue throws when the value is missing, so existence is checked first.
        if (Registry.GetValue(KeyName, specialization, null) != null)
        {
            using var registryKey = Registry.CurrentUser.OpenSubKey($@"Software\Hedge\{SettingName}", true);
            registryKey?.DeleteValue(specialization);
        }
    }

    /// <summary>
    /// A release build uses the value held in code; other builds read it from the registry, with that value as default.
    /// </summary>
    protected T GetValueForReleaseType<T>(int value, string specialization)
    {
        if (IsReleaseBuild())
            return (T)Convert.ChangeType(value, typeof(T));

        return GetRegistryValueSpecialization((T)Convert.ChangeType(value, typeof(T)), specialization);
    }

    /// <summary>
    /// Keeps the new value in code; other builds than a release also store it in the registry.
    /// </summary>
    protected void SetValueForReleaseType<T>(T newValue, ref int value, string specialization)
    {
        value = Convert.ToInt32(newValue);

        if (!IsReleaseBuild())
            SetRegistryKeyValue(value, specialization);
    }

    private static bool IsReleaseBuild()
    {
        return new ReleaseType().GetValue<ReleaseTypeEnum>() == ReleaseTypeEnum.release;
    }

    #endregion

    #region Validation

    protected void ValidateIsBoolean<T>()
    {
        ValidateIsOfType<T>(typeof(bool));
    }

    protected void ValidateIsBoolean<T>(T value)
    {
        ValidateIsOfType<T>(typeof(bool));
    }

    protected void ValidateIsString<T>()
    {
        ValidateIsOfType<T>(typeof(string));
    }

    protected void ValidateIsString<T>(T value)
    {
        ValidateIsOfType<T>(typeof(string));
    }

    protected void ValidateIsOfType<T>(Type type)
    {
        if (!typeof(T).Equals(type))
            throw new NotSupportedException($@"This setting does not support type: {typeof(T)}");
    }

    protected void ThrowArgumentException(string message)
    {
        throw new ArgumentException(message);
    }

    #endregion
}
