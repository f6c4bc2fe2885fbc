using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExecutionLogic.Job;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// The engine's MHL verification: it finds the MHL files under the folders the user picks and
    /// runs one MHL verification job for each, in the list of transfers.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        private const string AscMhlFolderName = "ascmhl";

        /// <summary>
        /// The legacy MHL files under the paths, and one manifest of every ASC MHL history (an
        /// "ascmhl" folder) under them.
        /// </summary>
        public Task<(List<string> legacyMhlFiles, List<string> ascMhlFiles)> FindMhlFiles(string[] paths)
        {
            return Task.Run(() =>
            {
                var legacyMhlFiles = new List<string>();
                var ascMhlFiles = new List<string>();

                // Folders that can not be read (a disk's system folders) are passed over.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
                foreach (var mhlFile in paths.Where(Directory.Exists).SelectMany(path => Directory.EnumerateFiles(path, "*.mhl", options)).Distinct())
                {
                    var folder = Path.GetDirectoryName(mhlFile);
                    if (Path.GetFileName(folder) == AscMhlFolderName)
                    {
                        // The history of a folder is verified once, whichever of its manifests is
                        // named.
                        if (!ascMhlFiles.Any(ascMhlFile => Path.GetDirectoryName(ascMhlFile) == folder))
                        {
                            ascMhlFiles.Add(mhlFile);
                        }
                    }
                    else
                    {
                        legacyMhlFiles.Add(mhlFile);
                    }
                }

                return (legacyMhlFiles, ascMhlFiles);
            });
        }

        /// <summary>
        /// Verifies the MHL files found by <see cref="FindMhlFiles"/>, each against its own folder
        /// on the storage of the node.
        /// </summary>
        public void MhlVerification(List<string> legacyMhlFiles, List<string> ascMhlFiles, Node node)
        {
            foreach (var mhlFile in legacyMhlFiles.Concat(ascMhlFiles))
            {
                var (file, sourceFolder, isAsc, _) = MhlVerificationJob.GetMhlDetails(mhlFile);
                StartMhlVerification((file, sourceFolder, isAsc), new Node(node.Storage, new[] { sourceFolder }));
            }
        }

        /// <summary>
        /// The automation's MHL verification: the manifest (or ASC MHL history), the folder it
        /// covers and whether it is an ASC MHL, as <see cref="MhlVerificationJob.GetMhlDetails"/>
        /// gives them.
        /// </summary>
        public void MhlVerification((string file, string source, bool isAscMhl) mhlDetails)
        {
            var paths = new[] { mhlDetails.source };
            StartMhlVerification(mhlDetails, new Node(GetStorageForPaths(paths), paths));
        }

        private void StartMhlVerification((string file, string source, bool isAscMhl) mhlDetails, Node node)
        {
            var plan = new ExecutionLogic.Plan.Plan(mhlDetails, node);
            lock (_transfersLock)
            {
                _plans.Add(plan);
                foreach (var job in plan.Jobs)
                {
                    job.ExecutionEvent += Job_ExecutionEvent;
                    Transfers.Add(job);
                }
            }

            NotifyPropertyChanged(nameof(TransfersInInstanceCount));
            plan.Jobs.ForEach(StartJob);
        }
    }
}
