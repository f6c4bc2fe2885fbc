/*
 * Declares an internal contract for writing a process report, optionally into a destination
 * folder, and returning a string.
 */
using System.Collections.Generic;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;

namespace ExecutionLogging.Interfaces
{
    internal interface IReportBuilder
    {
        /// <summary>
        /// The mhlScopes and clips parameters default to null when callers omit them.
        /// </summary>
        string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, HashSet<string> mhlScopes = null, List<HermesParsedClip> clips = null);
    }
}
