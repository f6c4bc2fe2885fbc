// Stand-in for System.Management.ManagementObjectCollection (WMI query results), compiled only off
// Windows; see ManagementObjectSearcher.cs.
using System.Collections;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        /// <summary>
        /// An empty body here, unlike System.Management, whose collection releases its underlying
        /// WMI resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
