using Microsoft.Win32;

namespace FenleNex.Win.SharedDependencies.Utilities.Hardware
{
    /// <summary>
    /// Identifies this computer (e.g. as a Connect client): Windows' machine GUID
    /// (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid), or, where there is none, a GUID made once and kept
    /// under the app's own key.
    /// </summary>
    public static class SystemInformation
    {
        public class HardwareInformation
        {
            public string Guid { get; init; }
        }

        public static HardwareInformation GetHardWareInformation()
        {
            string machineGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;

            if (string.IsNullOrEmpty(machineGuid))
            {
                const string keyName = @"HKEY_CURRENT_USER\Software\Hedge\SystemInformation";
                machineGuid = Registry.GetValue(keyName, "MachineGuid", null) as string;
                if (string.IsNullOrEmpty(machineGuid))
                {
                    machineGuid = System.Guid.NewGuid().ToString();
                    Registry.SetValue(keyName, "MachineGuid", machineGuid, RegistryValueKind.String);
                }
            }

            return new HardwareInformation { Guid = machineGuid };
        }
    }
}
