// Stand-in for System.Management.ManagementObjectSearcher (WMI), compiled into OffShoot.Core only off
// Windows, where WMI does not exist. It answers the two queries IXDEFENHelper makes to map
// a volume to its physical disk (Win32_LogicalDiskToPartition, Win32_DiskDriveToDiskPartition) from
// ixdefen-cards.conf beside the program: a "[\\.\PHYSICALDRIVEn]" block with "Volume: <volume>".
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private const string CardsFileName = "ixdefen-cards.conf";

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var results = new List<ManagementObject>();
            Match key = Regex.Match(_query, @"DeviceID='((?:[^'\\]|\\.)*)'");
            string deviceId = Regex.Replace(key.Groups[1].Value, @"\\(.)", "$1");

            if (_query.Contains("Win32_LogicalDiskToPartition"))
            {
                string disk = ReadVolumes().FirstOrDefault(volume => volume.Value == deviceId).Key;
                Match number = Regex.Match(disk ?? "", @"PHYSICALDRIVE(\d+)$");
                if (number.Success)
                {
                    results.Add(new ManagementObject($"Disk #{number.Groups[1].Value}, Partition #0"));
                }
            }
            else if (_query.Contains("Win32_DiskDriveToDiskPartition"))
            {
                Match number = Regex.Match(deviceId, @"^Disk #(\d+),");
                if (number.Success)
                {
                    results.Add(new ManagementObject($@"\\.\PHYSICALDRIVE{number.Groups[1].Value}"));
                }
            }
            return new ManagementObjectCollection(results);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Physical disk (block header) to volume, from the cards file.
        /// </summary>
        private static Dictionary<string, string> ReadVolumes()
        {
            var volumes = new Dictionary<string, string>();
            string path = Path.Combine(AppContext.BaseDirectory, CardsFileName);
            if (!File.Exists(path))
            {
                return volumes;
            }

            string disk = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    disk = line.Substring(1, line.Length - 2);
                }
                else if (disk != null && line.StartsWith("Volume:"))
                {
                    volumes[disk] = line.Substring("Volume:".Length).Trim();
                }
            }
            return volumes;
        }
    }
}
