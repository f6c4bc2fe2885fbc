// Stand-in for System.Management.ManagementObject (one WMI object), compiled only off Windows; it
// carries only the DeviceID property that ManagementObjectSearcher.cs fills in.
namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly string _deviceId;

        internal ManagementObject(string deviceId)
        {
            _deviceId = deviceId;
        }

        public object this[string propertyName] => propertyName == "DeviceID" ? _deviceId : null;

        public void Dispose()
        {
        }
    }
}
