/*
 * Collects the per-file results of one copy job and later supplies them to the completed-copy
 * script message. The copy process reports each file through ProcessingSuccess, ProcessingSkipped
 * or ProcessingFailure. These update the success and failure lists, the byte totals, the skip
 * counters and a count per file extension. EncounterFileExtension and GetFailedFiles turn that
 * state into JSON-style text each time they are read. FileCopyCompleted in EventLogsProvider reads
 * the totals together with Started and FinalState, and it needs FinalState to be non-null by then.
 */
using Newtonsoft.Json;
using Resources.Types;
using System;
using System.Collections.Generic;
using FenleNex.Win.SharedDependencies.Utilities.Hardware;

namespace EventLogging.Interfaces
{
    public class FileCopyInformation : ICopyFileProcessing
    {
        /// <summary>
        /// Both result lists are created here, so the Processing methods can add to them right
        /// after construction.
        /// </summary>
        public FileCopyInformation(Guid id, string sourceVolumeName, ExtendedStorageInformation sourceDiskInfo, string destinationVolumeName, ExtendedStorageInformation destinationDiskInfo, bool[] organizeValues, string presetName, Dictionary<string, string> sourceReview, bool checkpointEnabled, CheckpointMode checkpointMode)
        {
            SucceededFiles = new List<Tuple<string, long>>();
            FailedFiles = new List<Tuple< long, string, string, string>>();
            Id = id;
            SourceVolumeName = sourceVolumeName;
            SourceDiskInfo = sourceDiskInfo;
            DestinationVolumeName = destinationVolumeName;
            DestinationDiskInfo = destinationDiskInfo;
            // Stored as JSON text: new[] { true, false } becomes "[true,false]", and a null array
            // becomes "null".
            OrganizeValues = GetOrganizeVariables(organizeValues);
            PresetName = presetName;
            SourceReview = sourceReview;
            CheckpointEnabled = checkpointEnabled;
            CheckpointMode = checkpointMode;
        }
        public Guid Id { get; private set; }
        public ExtendedStorageInformation SourceDiskInfo { get; private set; }
        public ExtendedStorageInformation DestinationDiskInfo { get; private set; }
        /// <summary>
        /// Returns this same object seen through its processing interface; no separate object is
        /// created.
        /// </summary>
        public ICopyFileProcessing CopyFileProcessingInterface => this;
        public string DestinationPath { get; set; }
        public string[] SourcePaths { get; set; }
        public string DestinationVolumeName { get; set; }
        public string SourceVolumeName { get; set; }
        public string OrganizeValues { get; set; }
        public string PresetName { get; set; }
        public Dictionary<string, string> SourceReview { get; set; }
        /// <summary>
        /// Maps an upper-cased extension to the number of successful files that had it.
        /// </summary>
        private Dictionary<string, int> _encounterFileExtensions = new Dictionary<string, int>();
        public string EncounterFileExtension
        {
            get
            {
                // Three successful ".mov" files give {"MOV":3}. With no extensions counted, the
                // result is {}.
                var result = new System.Text.StringBuilder("{");
                var firstDone = true;
                foreach (var (item, duration) in _encounterFileExtensions)
                {
                    if (firstDone)
                        firstDone = false;
                    else
                        result.Append(",");
                    // Every dot is removed from the key, so ".MOV" is written as MOV.
                    result.Append($"\"{item.Replace(".", String.Empty)}\":{duration}");
                }
                result.Append("}");
                return result.ToString();
            }
        }
        public string GetFailedFiles
        {
            get
            {
                var result = new System.Text.StringBuilder("[");
                var firstDone = true;
                foreach (var (errorNumber, errorSource, errorFileFolder, errorMessage) in FailedFiles)
                {
                    if (firstDone)
                        firstDone = false;
                    else
                        result.Append(",");
                    // ProcessingFailure(5, true, false, "denied") is written as
                    // [5,"Source","Folder","denied"].
                    result.Append($"[{errorNumber},\"{errorSource}\",\"{errorFileFolder}\",\"{errorMessage}\"]");
                }
                result.Append("]");
                // With no failures the result is an empty string, not "[]".
                if (firstDone)
                    return String.Empty;
                return result.ToString();
            }
        }
        public IList<Tuple<long, string, string, string>> FailedFiles { get; private set; }
        public string FinalState { get; set; }
        public double SecondsRemaining { get; set; }
        public DateTime Started { get; set; }
        public IList<Tuple<string, long>> SucceededFiles { get; private set; }
        public long TotalAmountOfTransferredBytes { get; private set; } = 0;
        public long TotalAmountOfSkippedBytes { get; private set; } = 0;
        /// <summary>
        /// Counts every successful file, including those whose extension was blank and so was not
        /// counted per extension.
        /// </summary>
        public int TotalAmountOfTransferredFiles => SucceededFiles.Count;
        public int TotalAmountOfSkippedFiles { get; private set; } = 0;
        public decimal VerificationProgress { get; set; }
        public bool CheckpointEnabled { get; private set; }
        public CheckpointMode CheckpointMode { get; private set; }
        public string TransferLogJsonPath { get; set; }
        public string MhlPath { get; set; }

        public void ProcessingSuccess(string extension, long size)
        {
            SucceededFiles.Add(new Tuple<string, long>(extension, size));
            // Only the per-extension count uses upper case. The tuple in SucceededFiles keeps the
            // extension as it was passed. A null extension throws at this point, after the tuple
            // has already been added.
            AddFileExtension(extension.ToUpperInvariant());            
            TotalAmountOfTransferredBytes += size;
        }

        /// <summary>
        /// Skipped files are counted apart and never enter SucceededFiles or
        /// TotalAmountOfTransferredBytes.
        /// </summary>
        public void ProcessingSkipped(long size)
        {
            TotalAmountOfSkippedFiles++;
            TotalAmountOfSkippedBytes += size;
        }
        public void ProcessingFailure(long errorNumber, bool errorOnSource, bool errorOnFile, string errorMessage)
        {
            // The two flags are stored as the words Source/Destination and File/Folder, the text
            // GetFailedFiles writes out.
            FailedFiles.Add(new Tuple<long, string, string, string>(errorNumber, errorOnSource ? "Source" : "Destination", errorOnFile ? "File" : "Folder", errorMessage));
        }
        private void AddFileExtension(string extension)
        {
            // Empty or whitespace extensions are not counted, but the file's bytes and its success
            // entry are still recorded.
            if (string.IsNullOrWhiteSpace(extension))
                return;
            
            // The first time an extension is seen it starts at 1; each later time it goes up by
            // one.
            if (_encounterFileExtensions.ContainsKey(extension))
            {
                var @value = _encounterFileExtensions[extension];
                _encounterFileExtensions[extension] = value + 1;
                return;
            }
            _encounterFileExtensions.Add(extension, 1);
        }
        private string GetOrganizeVariables(bool[] organizeVariables)
        {
            return JsonConvert.SerializeObject(organizeVariables);
        }
    }
}
