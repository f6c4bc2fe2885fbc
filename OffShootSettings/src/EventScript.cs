/*
 * Maps the scripting switch and each scriptable event to a stored value, matching the detail name
 * case-insensitively. Reads return false for AllowScripting and an empty path for every event when
 * nothing is stored. Writes check newValue's type before storing it under the event's fixed value
 * name. Unknown details go to ThrowArgumentException on both paths.
 */
namespace OffShootSettings.Setting
{
    /// <summary>
    /// Holds the script path assigned to each scriptable event, and whether scripts may run at all.
    /// An empty path means no script is assigned to that event.
    /// </summary>
    internal class EventScript : SpecificSettingBase
    {
        /// <summary>
        /// Unlike SetValue, this method makes no Validate call. T must be a type Convert.ChangeType
        /// can build from the default. For example, string.Empty converts to string, but converting
        /// it to int throws a FormatException before the lookup runs.
        /// </summary>
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            // Matching is on the upper-cased detail, so "diskAdded" and "DISKADDED" reach the same
            // case. The value name handed to the base is the fixed mixed-case literal, not the
            // caller's spelling.
            switch (settingDetail.ToUpper())
            {
                case "ALLOWSCRIPTING":
                    // Scripts stay off until the user allows them.
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "AllowScripting");

                // Each event case reads a script path that defaults to empty when none is stored,
                // meaning no script for that event.
                case "DISKADDED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "DiskAdded");

                case "DISKREMOVED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "DiskRemoved");

                case "DISKBUSY":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "DiskBusy");

                case "DISKIDLE":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "DiskIdle");

                case "ALLDISKSIDLE":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "AllDisksIdle");

                case "SOURCEADDED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "SourceAdded");

                case "TRANSFERSADDED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "TransfersAdded");

                case "FILECOPYCOMPLETED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "FileCopyCompleted");

                case "CHECKPOINTISSUE":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "CheckpointIssue");

                case "APPSTARTED":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "AppStarted");

                // The return after ThrowArgumentException only gives this path a value. It runs
                // only if that call returns.
                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return (T)Convert.ChangeType(string.Empty, typeof(T));
            }
        }

        /// <summary>
        /// Every case validates newValue before writing, so a wrongly typed value is refused before
        /// anything is stored. The value is handed to the base as the caller passed it, with no
        /// null-to-empty conversion.
        /// </summary>
        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                // AllowScripting is the only boolean detail here. Every other case expects a
                // string path.
                case "ALLOWSCRIPTING":
                    base.ValidateIsBoolean<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "AllowScripting");
                    return;

                // The event cases from here on differ only in the value name they write.
                case "DISKADDED":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "DiskAdded");
                    return;

                case "DISKREMOVED":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "DiskRemoved");
                    return;

                case "DISKBUSY":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "DiskBusy");
                    return;

                case "DISKIDLE":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "DiskIdle");
                    return;

                case "ALLDISKSIDLE":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "AllDisksIdle");
                    return;

                case "SOURCEADDED":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "SourceAdded");
                    return;

                case "TRANSFERSADDED":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "TransfersAdded");
                    return;

                case "FILECOPYCOMPLETED":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "FileCopyCompleted");
                    return;

                case "CHECKPOINTISSUE":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "CheckpointIssue");
                    return;

                case "APPSTARTED":
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "AppStarted");
                    return;

                // An unknown detail writes nothing. Control returns only if ThrowArgumentException
                // does not throw.
                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }
    }
}
