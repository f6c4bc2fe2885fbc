/*
 * Produces an XML insert file in a watch folder taken from settings, listing those processed files
 * of a report whose extensions match a configured list. The constructor reads the project, group,
 * timeline and extension settings. WriteReport substitutes workflow variables into the first three
 * and builds the target file name from the timeline and destination label. It then hands the
 * report to BuildXmlReport, which adds one slot per matching file through
 * AddProcessedFileToScratchModel. The file name has to be stored before BuildXmlReport runs,
 * because the model takes its base name from that field.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Scratch;
using IBusinessLogic.Entities.WorkFlow;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.Dictionary;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.XML;

namespace ExecutionLogging.Scratch
{
    internal class ScratchBuilder : LogBuilderBase
    {
        /// <summary>
        /// These three start as setting templates; WriteReport writes the substituted text back
        /// into them, so any later call starts from the already substituted values.
        /// </summary>
        private string _project;
        private string _group;
        private string _timeline;
        /// <summary>
        /// Set by WriteReport and read by BuildXmlReport, so it is only meaningful after
        /// WriteReport has assigned it.
        /// </summary>
        private string _scratchFilename;
        private string _scratchHashType;
        private string[] _extensions;

        public ScratchBuilder(SourceNode sourceNode, DestinationNode destinationNode) 
            : base(sourceNode, destinationNode, false)
        {
            _project = SettingProvider.Instance.GetValue<string>("ScratchProject");
            _group = SettingProvider.Instance.GetValue<string>("ScratchGroup");
            _timeline = SettingProvider.Instance.GetValue<string>("ScratchTimeline");

            _scratchHashType = _sourceNode.WorkFlow.HashType.ToString().ToLowerInvariant();
            // Splitting drops empty entries, and each entry is lowered and trimmed: "Mov; .MXF;;"
            // gives "mov" and ".mxf". An entry of only spaces survives the split and becomes an
            // empty string.
            _extensions = SettingProvider.Instance.GetValue<string>("ScratchExtensions")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(ext => ext.ToLowerInvariant().Trim())
                .ToArray();
        }

        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, 
            System.Collections.Generic.HashSet<string>? mhlScopes = null, System.Collections.Generic.List<FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.HermesParsedClip>? clips = null)
        {
            // Substitution has to come before BuildFileName, which embeds _timeline in the file
            // name.
            _project = WorkFlowHelper.ReplaceVariables(_project, _sourceNode.WorkFlow, _sourceNode.CalculatedLabel, _sourceNode.StandardLabel, _sourceNode.CreationTime, _sourceNode.ContentDate);
            _group = WorkFlowHelper.ReplaceVariables(_group, _sourceNode.WorkFlow, _sourceNode.CalculatedLabel, _sourceNode.StandardLabel, _sourceNode.CreationTime, _sourceNode.ContentDate);
            _timeline = WorkFlowHelper.ReplaceVariables(_timeline, _sourceNode.WorkFlow, _sourceNode.CalculatedLabel, _sourceNode.StandardLabel, _sourceNode.CreationTime, _sourceNode.ContentDate);

            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }

            // Get a non conflicting log filename
            string scratchWatchFolder = SettingProvider.Instance.GetValue<string>("ScratchWatchFolder");
            _scratchFilename = FilenameFormatting
                .EnsureValidFileName(scratchWatchFolder, BuildFileName(SettingProvider.Instance.AppName + "_insert", ".xml"));

            _logger.DebugFormat("Writing Scratch " + _scratchFilename);

            try
            {
                // Only the integrations log folder is created here, not the watch folder; a
                // missing watch folder surfaces as the DirectoryNotFoundException caught below.
                FileFolderHelper.CreateFolderIfNotExists(ExecutionLog.IntegrationsLogFolder);

                ScratchModel scratch = BuildXmlReport(report, finaldestinationRootFolder);

                try
                {
                    // Write out to file
                    scratch.Save(_scratchFilename, StreamHelper.GetGeneralFileStream);
                }
                catch (XmlException)
                {
                }
            }
            catch (DirectoryNotFoundException)
            {
                _logger.Error("Scratch xml could not be created because " + scratchWatchFolder + " does not exist.");
            }

            // The name is returned even when saving failed or was skipped by one of the catches.
            return _scratchFilename;
        }

        public override string BuildFileName(string title, string fileExtension)
        {
            var builder = new StringBuilder(title);
            var date = DateTime.Now;
            // The local time stamp to the second, together with the timeline and label,
            // distinguishes successive inserts.
            builder.Append($"_{date.ToString("yyyyMMddHHmmss")}");
            builder.Append($"_{_timeline}");
            builder.Append($"_{_destinationNode.CalculatedLabel}");

            // Replaces any characters that cannot be in a file name and calculated label
            foreach (char c in Path.GetInvalidFileNameChars()) builder.Replace(c.ToString(), string.Empty);

            // Force under-scores if defined in settings, this is for 3rd party integrations that have issues with whitespace in file names
            if (SettingProvider.Instance.GetValue<bool>("ForceUnderscores"))
            {
                // Each run of non-alphanumeric characters, including existing underscores,
                // collapses to a single underscore. For example, "App_insert_<stamp>_Day 1_A001"
                // stays "App_insert_<stamp>_Day_1_A001". The extension is appended after the
                // replacement so its dot survives.
                var regEx = new Regex("[^a-zA-Z0-9]+");
                return regEx.Replace(builder.ToString(), "_") + fileExtension;
            }
            else
            {
                // Append file extension
                builder.Append(fileExtension);
            }
            return builder.ToString();
        }

        private ScratchModel BuildXmlReport(ProcessReport report, string finaldestinationRootFolder)
        {
            string scratchLogFile = Path.Combine(ExecutionLog.IntegrationsLogFolder, "scratchlog.txt");
            string scratchBaseName = Path.GetFileNameWithoutExtension(_scratchFilename);

            var scratchModel = new ScratchModel(scratchLogFile, _project, scratchBaseName, _group, _timeline);
            
            // Extensions are lowered before comparison, so matching against the lowered setting
            // list ignores case.
            foreach (var processedFile in report.Files.Where(file => CollectionHelper.In(Path.GetExtension(file.FileNameDestination).ToLowerInvariant(), _extensions)))
            {
                System.Collections.Generic.Dictionary<string, string>? clipReviewValues = null;
                if (report.ClipReviewValues != null)
                {
                    // Review values are keyed by the source file name. TryGetValue leaves
                    // clipReviewValues null when there is no entry.
                    report.ClipReviewValues.TryGetValue(processedFile.FileNameSource, out clipReviewValues);
                }
                
                AddProcessedFileToScratchModel(scratchModel, processedFile, report.SourceReviewFields, clipReviewValues);
            }

            return scratchModel;
        }

        private void AddProcessedFileToScratchModel(ScratchModel scratch, ProcessedFile processedFile, System.Collections.Generic.Dictionary<string, string> sourceReviewValues, System.Collections.Generic.Dictionary<string, string>? clipReviewValues)
        {
            if (sourceReviewValues != null && clipReviewValues != null)
            {
                // Merge both Clip and Source Review settings in one dictionary, 
                // Clip Review overrides for conflicting keys.
                sourceReviewValues = sourceReviewValues.MergeLeft(clipReviewValues);
            }

            // When sourceReviewValues is null, the clip values are used on their own. When both
            // are null, the slot gets null.
            scratch.AddSlot(
                    processedFile.FullPathName,
                    Path.GetFileNameWithoutExtension(processedFile.FileNameDestination),
                    _scratchHashType,
                    processedFile.HashValues.CopyReadHash,
                    sourceReviewValues ?? clipReviewValues);
        }
    }
}
