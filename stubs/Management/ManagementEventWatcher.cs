// Stand-in for System.Management.ManagementEventWatcher (WMI events), compiled into OffShoot.Core only off
// Windows, where WMI does not exist. It answers the three Win32_LogicalDisk queries of BusinessLogic.Engine's
// DriveDetectorThread (__InstanceCreationEvent, __InstanceDeletionEvent, __InstanceModificationEvent,
// "WITHIN n" seconds) by looking at the mounted volumes (DriveInfo) every n seconds and raising an event
// for each volume that came, went or changed. A volume named in unplugged-disks.conf beside the program
// (one mount point a line) counts as not connected, so a device can be unplugged and plugged in by hand.
using System.Text.RegularExpressions;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private const string UnpluggedFileName = "unplugged-disks.conf";

        private readonly string _eventClass;
        private readonly TimeSpan _interval;
        private readonly object _lock = new object();
        private Dictionary<string, Dictionary<string, object>> _disks;
        private Timer _timer;

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Only the event class after FROM and the seconds after WITHIN are read from the query, so
        /// any WHERE clause, such as the TargetInstance ISA test, is ignored, unlike WMI, which
        /// filters by it.
        /// </summary>
        public ManagementEventWatcher(string query)
        {
            _eventClass = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            Match within = Regex.Match(query, @"WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            _interval = TimeSpan.FromSeconds(within.Success ? int.Parse(within.Groups[1].Value) : 1);
        }

        public void Start()
        {
            lock (_lock)
            {
                _disks = ReadDisks();
                _timer = new Timer(_ => Poll(), null, _interval, _interval);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll()
        {
            var arrived = new List<Dictionary<string, object>>();
            lock (_lock)
            {
                if (_timer == null)
                {
                    return;
                }

                var disks = ReadDisks();
                foreach (var disk in disks)
                {
                    _disks.TryGetValue(disk.Key, out var before);
                    // Only the five properties ReadDisks collects are compared, so a change to any
                    // other Win32_LogicalDisk property raises no modification event here.
                    if (_eventClass == "__InstanceCreationEvent" && before == null
                        || _eventClass == "__InstanceModificationEvent" && before != null && !before.SequenceEqual(disk.Value))
                    {
                        arrived.Add(disk.Value);
                    }
                }
                if (_eventClass == "__InstanceDeletionEvent")
                {
                    arrived.AddRange(_disks.Where(disk => !disks.ContainsKey(disk.Key)).Select(disk => disk.Value));
                }
                _disks = disks;
            }

            foreach (var disk in arrived)
            {
                var targetInstance = new ManagementBaseObject(disk);
                EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new Dictionary<string, object> { ["TargetInstance"] = targetInstance })));
            }
        }

        /// <summary>
        /// The mounted volumes with the Win32_LogicalDisk properties the detector reads, by name.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> ReadDisks()
        {
            string unpluggedFile = Path.Combine(AppContext.BaseDirectory, UnpluggedFileName);
            var unplugged = File.Exists(unpluggedFile) ? File.ReadAllLines(unpluggedFile).Select(line => line.Trim()).ToHashSet() : new HashSet<string>();
            var disks = new Dictionary<string, Dictionary<string, object>>();

            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // A volume that is not ready is left out entirely, unlike Win32_LogicalDisk,
                    // which still lists a drive that has no media.
                    if (!drive.IsReady || unplugged.Contains(drive.Name) || disks.ContainsKey(drive.Name))
                    {
                        continue;
                    }

                    // "Name" holds the mount point that DriveInfo gives, such as "/media/usb", not
                    // a drive letter such as "E:" as in Win32_LogicalDisk.
                    disks[drive.Name] = new Dictionary<string, object>
                    {
                        ["Name"] = drive.Name,
                        ["VolumeName"] = drive.VolumeLabel,
                        ["DriveType"] = (uint)drive.DriveType,
                        ["Size"] = (ulong)drive.TotalSize,
                        ["FreeSpace"] = (ulong)drive.TotalFreeSpace
                    };
                }
                catch (Exception)
                {
                    // A volume that can not be read right now is left out.
                }
            }
            return disks;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => Properties[propertyName]?.Value;
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(Dictionary<string, object> properties)
        {
            _properties = properties.Select(property => new PropertyData(property.Key, property.Value)).ToList();
        }

        public PropertyData this[string propertyName] => _properties.FirstOrDefault(property => property.Name == propertyName)
            ?? throw new ManagementException("Not found");

        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
