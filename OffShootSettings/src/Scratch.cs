/*
 * Combines one value read straight from HKEY_CLASSES_ROOT with seven settings kept through the
 * SpecificSettingBase helpers. InstallLocation is taken from the default value of a shell
 * open-command key and trimmed to its first quoted part. The other seven are registry values with
 * fallbacks: a fixed ProgramData watch folder, false, empty strings and template strings. Writes
 * cover Enabled and five string values, and deletes cover only Extensions, Group and Timeline;
 * InstallLocation and WatchFolder cannot be written here.
 */
using Microsoft.Win32;

namespace OffShootSettings.Setting
{
    internal class Scratch : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "INSTALLLOCATION":
                    // Stays null if the key is missing or if opening or reading it throws;
                    // Convert.ChangeType then returns null for a reference T such as string.
                    string installLocation = null;

                    try
                    {
                        // The key is opened read-only (second argument false) and disposed by the
                        // using block.
                        using (RegistryKey scratchKey = Registry.ClassesRoot.OpenSubKey(@"ARRIRAW\shell\open\command", false))
                        {
                            if (scratchKey != null)
                            {
                                // Passing null as the name reads the key's default value; if that
                                // value is absent, the string.Empty fallback makes installLocation
                                // "" rather than null.
                                installLocation = scratchKey.GetValue(null, string.Empty).ToString();

                                if (!string.IsNullOrEmpty(installLocation))
                                {
                                    // The command line is split on double quotes with empty pieces
                                    // dropped, and the first piece is kept: "C:\Apps\tool.exe"
                                    // "%1" becomes C:\Apps\tool.exe, while an unquoted C:\tool.exe
                                    // %1 stays whole.
                                    installLocation = installLocation.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries)[0];
                                }
                            }
                        }
                    }

                    catch
                    {

                    }

                    // Any exception in the block above is swallowed, so the registry read cannot
                    // make this branch throw; the result is whatever installLocation held when the
                    // block stopped, for example the unsplit text if the split left no pieces.
                    return (T)Convert.ChangeType(installLocation, typeof(T));

                case "WATCHFOLDER":
                    // WatchFolder can be read but has no case in SetValue or DeleteValue.
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(@"C:\ProgramData\Assimilator\Watch", typeof(T)), "WatchFolder");

                case "ENABLED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "Enabled");

                case "DESTINATIONS":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Destinations");

                case "EXTENSIONS":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(".mov; .mp4", typeof(T)), "Extensions");

                case "PROJECT":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Project");

                case "GROUP":
                    // Group and Timeline fall back to brace-delimited template strings, and
                    // Extensions falls back to a semicolon-separated list of two extensions.
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType("{YYYY}-{MM}-{DD}", typeof(T)), "Group");

                case "TIMELINE":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType("{Source Name}", typeof(T)), "Timeline");

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return (T)Convert.ChangeType(string.Empty, typeof(T));
            }
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "ENABLED":
                    base.ValidateIsOfType<T>(typeof(bool));
                    base.SetRegistryKeyValue<T>(newValue, "Enabled");
                    return;

                case "DESTINATIONS":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Destinations");
                    return;

                case "EXTENSIONS":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Extensions");
                    return;

                case "PROJECT":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Project");
                    return;

                case "GROUP":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Group");
                    return;

                case "TIMELINE":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Timeline");
                    return;

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }

        public override void DeleteValue(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "EXTENSIONS":
                    DeleteRegistryKeyValue("Extensions");
                    return;

                case "GROUP":
                    DeleteRegistryKeyValue("Group");
                    return;

                case "TIMELINE":
                    DeleteRegistryKeyValue("Timeline");
                    return;

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    // InstallLocation, WatchFolder, Enabled, Destinations and Project also land
                    // here, since none of them has a delete case.
                    return;
            }
        }
    }
}
