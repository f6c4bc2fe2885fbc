using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using log4net;

namespace OffShootSettings
{
    /// <summary>
    /// Migrates stored settings from one registry key to another, including values, subkeys, and nested structure.
    /// </summary>
    public class RegistrySettingsMigrator
    {
        private const string SoftwareKeyPath = @"Software";
        private readonly string _legacyKeyName;
        private readonly string _currentKeyName;
        private readonly string _migratedMarkerName;

        /// <summary>
        /// Creates a new <see cref="RegistrySettingsMigrator"/> for the specified registry keys and marker.
        /// </summary>
        /// <param name="legacyKeyName">The source registry key name.</param>
        /// <param name="currentKeyName">The destination registry key name.</param>
        /// <param name="migratedMarkerName">The marker value name used to prevent repeat migrations.</param>
        public RegistrySettingsMigrator(string legacyKeyName, string currentKeyName, string migratedMarkerName)
        {
            _legacyKeyName = legacyKeyName;
            _currentKeyName = currentKeyName;
            _migratedMarkerName = migratedMarkerName;
        }

        /// <summary>
        /// Performs a one-time migration of stored settings when the legacy key exists and the migration marker is absent.
        /// </summary>
        public void Migrate()
        {
            try
            {
                using (var software = Registry.CurrentUser.OpenSubKey(SoftwareKeyPath, writable: true))
                {
                    if (software is null) return;

                    using var legacyKey = software.OpenSubKey(_legacyKeyName, writable: true);
                    if (legacyKey is null) return;
                    // The marker is written on the legacy key, not the current one, so deleting
                    // the current key does not cause a second copy while the legacy key remains.
                    if (legacyKey.GetValue(_migratedMarkerName) != null) return;

                    // CreateSubKey opens the key if it already exists, so a partially migrated or
                    // pre-existing current key is merged into rather than replaced.
                    using (var currentKey = software.CreateSubKey(_currentKeyName))
                    {
                        CopyKey(legacyKey, currentKey);
                    }

                    // The marker is only set after CopyKey returns; a failure midway leaves it
                    // unset, so the next run retries and skips values already copied.
                    legacyKey.SetValue(_migratedMarkerName, 1, RegistryValueKind.DWord);
                    _logger.Info($"Migrated settings registry key '{_legacyKeyName}' to '{_currentKeyName}'");
                }
            }
            catch (Exception ex)
            {
                // All failures are logged and swallowed, so startup continues even when HKCU is
                // not writable.
                _logger.Error($"Failed to migrate settings registry key '{_legacyKeyName}' to '{_currentKeyName}'", ex);
            }
        }

        /// <summary>
        /// Recursively copies a registry key, including values and subkeys, without overwriting destination values that already exist.
        /// </summary>
        /// <param name="source">The source registry key.</param>
        /// <param name="destination">The destination registry key.</param>
        private static void CopyKey(RegistryKey source, RegistryKey destination)
        {
            // Value names are compared case-insensitively to match the registry's own rules, so a
            // differently cased name still counts as existing.
            var existingValueNames = new HashSet<string>(destination.GetValueNames(), StringComparer.OrdinalIgnoreCase);

            foreach (var valueName in source.GetValueNames())
            {
                // Destination values win: anything the current product already wrote is never
                // overwritten by older data.
                if (existingValueNames.Contains(valueName)) continue;

                // DoNotExpandEnvironmentNames keeps ExpandString values in their unexpanded form,
                // so %VAR% references survive the copy instead of being frozen to this machine's
                // paths.
                object value = source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                destination.SetValue(valueName, value, source.GetValueKind(valueName));
            }

            foreach (var subKeyName in source.GetSubKeyNames())
            {
                // Subkeys are opened read-only; only the destination needs write access. Recursion
                // depth follows the source tree depth.
                using var sourceSub = source.OpenSubKey(subKeyName);
                using var destinationSub = destination.CreateSubKey(subKeyName);
                CopyKey(sourceSub, destinationSub);
            }
        }

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
