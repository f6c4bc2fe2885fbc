/*
 * Watches Windows logical disks through three WMI event queries and turns their notifications into
 * drive added, changed and removed events that carry the letter, label, type, total size and free
 * space. Creation and deletion are polled every second and modification every five seconds. Each
 * handler first records the drive's latest property set in a shared per-letter map through
 * UpdateProperties, which reports whether that letter had no stored properties before. That answer
 * lets a modification on a previously empty slot be raised as an add, and a failed read of the
 * label or sizes is stored as null, an empty slot. Dispose detaches and stops the watchers, acting
 * only on its first call.
 */
using IBusinessLogic.Alert;
using log4net;
using Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;

namespace BusinessLogic.Engine
{
    internal class DriveDetectorThread : IDisposable
    {
        #region Dependencies

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Events

        /// <summary>
        /// Raised when a letter appears with readable properties, or when a modification arrives
        /// for a letter whose stored properties are missing or null.
        /// </summary>
        public delegate void DriveAddedEventHandler(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace);

        public event DriveAddedEventHandler DriveAdded;

        /// <summary>
        /// Raised when a modification arrives for a letter that already has non-null stored
        /// properties.
        /// </summary>
        public delegate void DriveChangedEventHandler(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace);

        public event DriveChangedEventHandler DriveChanged;

        /// <summary>
        /// Raised on WQL deletion of a logical disk, and also when a modification event's label or
        /// sizes cannot be read.
        /// </summary>
        public delegate void DriveRemovedEventHandler(object sender, string driveLetter);

        public event DriveRemovedEventHandler DriveRemoved;

        #endregion

        #region Functions

        public DriveDetectorThread()
        {
            try
            {
                _logger.Debug("MediaConnectWatcher Started");

                // WITHIN 1 is the WQL polling interval in seconds, so a new disk is noticed up to
                // about a second late.
                _mediaConnectWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA \"Win32_LogicalDisk\"");
                _mediaConnectWatcher.EventArrived += _mediaConnectWatcher_EventArrived;
                _mediaConnectWatcher.Start();

                _logger.Debug("MediaDisconnectWatcher Started");

                _mediaDisconnectWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceDeletionEvent WITHIN 1 WHERE TargetInstance ISA \"Win32_LogicalDisk\"");
                _mediaDisconnectWatcher.EventArrived += _mediaDisconnectWatcher_EventArrived;
                _mediaDisconnectWatcher.Start();

                _logger.Debug("MediaChangeWatcher Started");

                // Modifications include free-space changes, so a slower five-second poll is used
                // for them.
                _mediaChangeWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceModificationEvent WITHIN 5 WHERE TargetInstance ISA \"Win32_LogicalDisk\"");
                _mediaChangeWatcher.EventArrived += _mediaChangeWatcher_EventArrived;
                _mediaChangeWatcher.Start();
            }
            catch (ManagementException ex)
            {
                _logger.Error($"ManagementException in starting MediaWatchers: {ex.Message}");
                // Management and access failures show a localized warning to the user; any other
                // exception below is only logged and sent to Sentry. A failure on one watcher
                // skips creating the ones after it, leaving those fields null.
                LANRINIAAlertProvider.Instance.ShowAlert(this, Localized.WarningOnDriveDetectionFailureTitle, Localized.WarningOnDriveDetectionFailureDescription);
            }
            catch (UnauthorizedAccessException ux)
            {
                _logger.Error($"UnauthorizedAccessException in starting MediaWatchers: {ux.Message}");
                LANRINIAAlertProvider.Instance.ShowAlert(this, Localized.WarningOnDriveDetectionFailureTitle, Localized.WarningOnDriveDetectionFailureDescription);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in starting MediaWatchers: {ex.Message}");
                Sentry.SentrySdk.CaptureException(ex);
            }
        }

        public void Dispose()
        {
            // Only the first call does any work, because the _disposed flag is checked and then
            // set.
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _logger.Info("Disposing");

                    try
                    {
                        // Each watcher may be null when the constructor failed before creating it.
                        if (_mediaConnectWatcher != null)
                        {
                            _mediaConnectWatcher.EventArrived -= _mediaConnectWatcher_EventArrived;
                            // The handler is detached before Stop and Dispose, so no further
                            // events reach this object.
                            _mediaConnectWatcher.Stop();
                            _mediaConnectWatcher.Dispose();
                        }

                        if (_mediaDisconnectWatcher != null)
                        {
                            _mediaDisconnectWatcher.EventArrived -= _mediaDisconnectWatcher_EventArrived;
                            _mediaDisconnectWatcher.Stop();
                            _mediaDisconnectWatcher.Dispose();
                        }

                        if (_mediaChangeWatcher != null)
                        {
                            _mediaChangeWatcher.EventArrived -= _mediaChangeWatcher_EventArrived;
                            _mediaChangeWatcher.Stop();
                            _mediaChangeWatcher.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error in disposing MediaWatchers: {ex.Message}");
                        Sentry.SentrySdk.CaptureException(ex);
                    }
                }

                _disposed = true;
            }
        }

        #endregion

        #region Event Listeneres

        private void _mediaConnectWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // Get the new drive's logical drive letter
            var driveInfo = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            // Name holds the drive letter, such as "E:", which is the key into the property map.
            var driveLetter = driveInfo.Properties["Name"].Value.ToString();

            try
            {
                // Properties are stored before reading them; an empty slot is then stored as
                // removed, so a later card insertion arrives as an add.
                UpdateProperties(driveLetter, driveInfo.Properties, _logProperties);
                DriveAdded?.Invoke(this, driveLetter, driveInfo.Properties["VolumeName"].Value.ToString(), (DriveType)Convert.ToInt32(driveInfo.Properties["DriveType"].Value), Convert.ToInt64(driveInfo.Properties["Size"].Value), Convert.ToInt64(driveInfo.Properties["FreeSpace"].Value));
            }
            catch
            {
                // Reading VolumeName or the sizes threw, so the letter is stored as null; the next
                // UpdateProperties for it then returns true.
                UpdateProperties(driveLetter, null, _logProperties);
                _logger.Debug($"Empty cardreader mapped to {driveLetter}");
            }
        }

        private void _mediaDisconnectWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var driveInfo = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            var driveLetter = driveInfo.Properties["Name"].Value.ToString();

            // Null is stored rather than removing the key; TryGetValue yields null in both cases,
            // so a later modification for this letter is raised as an add.
            UpdateProperties(driveLetter, null, _logProperties);
            DriveRemoved?.Invoke(this, driveLetter);
        }

        private void _mediaChangeWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var driveInfo = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            var driveLetter = driveInfo.Properties["Name"].Value.ToString();

            try
            {
                // A true result means the letter had no stored properties, for example after a
                // disconnect stored null for "E:", so a modification carrying full properties is
                // reported as an add instead of a change.
                if (UpdateProperties(driveLetter, driveInfo.Properties, _logProperties))
                {
                    DriveAdded?.Invoke(this, driveLetter, driveInfo.Properties["VolumeName"].Value.ToString(), (DriveType)Convert.ToInt32(driveInfo.Properties["DriveType"].Value), Convert.ToInt64(driveInfo.Properties["Size"].Value), Convert.ToInt64(driveInfo.Properties["FreeSpace"].Value));
                }
                else
                {
                    DriveChanged?.Invoke(this, driveLetter, driveInfo.Properties["VolumeName"].Value.ToString(), (DriveType)Convert.ToInt32(driveInfo.Properties["DriveType"].Value), Convert.ToInt64(driveInfo.Properties["Size"].Value), Convert.ToInt64(driveInfo.Properties["FreeSpace"].Value));
                }
            }
            catch
            {
                // A property read threw, for example a card pulled from a reader slot that stays
                // mapped, so the slot is stored as empty and reported as removed.
                UpdateProperties(driveLetter, null, _logProperties);
                DriveRemoved?.Invoke(this, driveLetter);
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Returns true when the letter had no stored properties or only null, then stores the new
        /// set, which may be null. The lookup, optional logging and store all happen under one
        /// lock, so concurrent handlers cannot interleave them.
        /// </summary>
        private bool UpdateProperties(string driveLetter, PropertyDataCollection properties, bool logProperties = false)
        {
            lock (_propertyCollectionLock)
            {
                _propertyCollection.TryGetValue(driveLetter, out PropertyDataCollection oldProperties);

                if (logProperties && properties != null)
                {
                    List<string> changedProperties = [];
                    foreach (PropertyData property in properties)
                    {
                        PropertyData oldProperty = oldProperties?[property.Name];

                        // Values are compared as strings, with a null value written as "null", so
                        // a property that goes from missing to present counts as a change.
                        var propertyValue = property.Value == null ? "null" : property.Value.ToString();
                        var oldPropertyValue = oldProperty?.Value == null ? "null" : oldProperty.Value.ToString();
                        if (propertyValue != oldPropertyValue)
                        {
                            changedProperties.Add($"{property.Name} => {oldPropertyValue} -> {propertyValue}");
                        }
                    }

                    if (changedProperties.Count > 0)
                    {
                        // A change made of FreeSpace alone is not logged; with FreeSpace from 100
                        // to 90 and VolumeName also changed, both lines are written.
                        if (!(changedProperties.Count == 1 && changedProperties[0].StartsWith("FreeSpace", StringComparison.OrdinalIgnoreCase)))
                        {
                            _logger.Debug($"Properties for {driveLetter} changed:");
                            foreach (string propertyChange in changedProperties)
                            {
                                _logger.Debug(propertyChange);
                            }
                        }
                    }
                }

                _propertyCollection[driveLetter] = properties;

                // Evaluated from the value read before the store, so it reflects the previous
                // state, not the one just written.
                return oldProperties == null;
            }
        }

        #endregion

        #region Members

        //Media watchers
        private bool _disposed;
        private ManagementEventWatcher _mediaConnectWatcher;
        private ManagementEventWatcher _mediaDisconnectWatcher;
        private ManagementEventWatcher _mediaChangeWatcher;

        /// <summary>
        /// Maps each drive letter to the last property set seen for it; a null value marks a slot
        /// known to be empty or removed.
        /// </summary>
        private Dictionary<string, PropertyDataCollection> _propertyCollection = [];
        /// <summary>
        /// Guards the map, because the three watchers deliver their events independently of each
        /// other.
        /// </summary>
        private readonly object _propertyCollectionLock = new();
        /// <summary>
        /// Passed to every UpdateProperties call to turn on debug logging of per-property
        /// differences.
        /// </summary>
        private bool _logProperties;

        #endregion
    }
}
