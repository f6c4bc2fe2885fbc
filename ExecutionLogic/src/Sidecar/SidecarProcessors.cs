using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace ExecutionLogic.Sidecar
{
    /// <summary>
    /// The sidecar processors of one transfer: the MHL sidecar when the workflow creates them, the
    /// iconik sidecar when the workflow (its preset) or the iconik settings name iconik elements
    /// and the destination matches one of the iconik destination patterns (all when none are named).
    /// </summary>
    public static class SidecarProcessors
    {
        private static readonly char[] _separators = { ';', ',' };
        private static readonly Regex _variable = new Regex(@"{[^{}]+}");

        public static List<ISidecarProcessor> Create(SourceNode source, DestinationNode destination)
        {
            var sidecarProcessors = new List<ISidecarProcessor>();
            var workFlow = source.WorkFlow;
            if (workFlow == null)
            {
                return sidecarProcessors;
            }

            if (workFlow.CreateMHLSidecars)
            {
                sidecarProcessors.Add(new MHLSidecarProcessor(SettingProvider.Instance.InTrial));
            }

            // The settings' elements apply where the workflow names none (MapToIconikParameters).
            var iconikEnabled = SettingProvider.Instance.GetValue<bool>("IconikEnabled");
            var settingsElements = iconikEnabled ? _variable.Matches(SettingProvider.Instance.GetValue<string>("IconikElements")).Select(match => match.Value).ToArray() : Array.Empty<string>();
            if (workFlow.IconikParameters?.Length > 0 || settingsElements.Length > 0)
            {
                var destinations = workFlow.IconikSidecarDestinations?.Length > 0 ? workFlow.IconikSidecarDestinations
                    : iconikEnabled ? Split(SettingProvider.Instance.GetValue<string>("IconikDestinations")) : Array.Empty<string>();
                var extensions = workFlow.IconikSidecarExtensions?.Length > 0 ? workFlow.IconikSidecarExtensions
                    : iconikEnabled ? Split(SettingProvider.Instance.GetValue<string>("IconikExtensions")) : Array.Empty<string>();

                // The destination matches by its path, storage name or volume name (wildcards, as the
                // checkpoint's search pattern).
                if (destinations.Length == 0 || destination.Path.MatchesSearchPattern(destination.Storage.Name, destination.Storage.VolumeName, string.Join(";", destinations)))
                {
                    var iconikParameters = workFlow.MapToIconikParameters(settingsElements, source.CalculatedLabel, source.CreationTime, workFlow.Incrementer);
                    sidecarProcessors.Add(new IconikSidecarProcessor(iconikParameters, extensions));
                }
            }

            return sidecarProcessors;
        }

        private static string[] Split(string value) =>
            (value ?? string.Empty).Split(_separators, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
    }
}
