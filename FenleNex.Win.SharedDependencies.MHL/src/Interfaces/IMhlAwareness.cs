/*
 * Contract for reading single manifests and manifest history and then finalizing. It reports
 * progress through an event and exposes the collected file hashes and scopes, plus a
 * ManualResetEvent to wait on.
 */
using FenleNex.Win.SharedDependencies.MHL.Legacy;
using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    public interface IMhlAwareness
    {
        event ProgressEventHandler ProgressChanged;

        void ProcessSingleManifest(string path);
        void ProcessMhlHistory(string path);
        void FinalizeMhlProcessing();

        Dictionary<string, IHashType> FileHashes { get; }

        HashSet<string> Scopes { get; }

        System.Threading.ManualResetEvent WaitForCompletion { get; }
    }
}
