/*
 * Contract for writing an MHL verification report and returning a string.
 */
using System.Collections.Generic;

namespace ExecutionLogging.Interfaces
{
    interface IMhlReportBuilder
    {
        string WriteReport(ProcessMhlVerificationReport report, HashSet<string> mhlScopes = null);
    }
}
