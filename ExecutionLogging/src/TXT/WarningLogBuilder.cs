/*
 * Writes a plain-text warning log into the day's warning folder when a report lists modified
 * files, missing files or missing folders; when there are none, no file is written and null is
 * returned. WriteReport writes a header with the version and source and destination paths, then
 * one titled section per non-empty category. Missing folders are first reduced by
 * GetOnlyEmptyMissingEndPaths, so only folders that account for no other listed missing entry are
 * shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ExecutionLogging.Interfaces;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.WorkFlow;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace ExecutionLogging.TXT
{    
    internal class WarningLogBuilder : LogBuilderBase
    {
        public WarningLogBuilder(SourceNode sourceNode, DestinationNode destinationNode, bool filesMoved) 
            : base(sourceNode, destinationNode, filesMoved)
        {
        }

        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, 
            System.Collections.Generic.HashSet<string>? mhlScopes = null, System.Collections.Generic.List<FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.HermesParsedClip>? clips = null)
        {
            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }

            string warningLogFilename = null;
            // All three counts are summed, so a report with only missing folders still produces a
            // log, even if the folder section later turns out empty after filtering.
            if (report.MissingFolders.Count+report.MissingFiles.Count+report.ModifiedFiles.Count>0)
            {
                // Get a non conflicting log filename
                warningLogFilename = FilenameFormatting.EnsureValidFileName(ExecutionLog.WarningLogDayFolder,
                    BuildFileName(SettingProvider.Instance.AppName + " Warning Log - ", ".txt"));

                _logger.DebugFormat("Writing report "+warningLogFilename); 

                try
                {
                    FileFolderHelper.CreateFolderIfNotExists(ExecutionLog.WarningLogDayFolder);

                    //Write out to file
                    using (StreamWriter logWriter = new StreamWriter(warningLogFilename))
                    {
                        // The sections are written in a fixed order: modified files, missing
                        // files, then filtered missing folders.
                        logWriter.Write(BuildHeader(report, finaldestinationRootFolder));
                            
                        if (report.ModifiedFiles.Count > 0)
                        {
                            logWriter.Write(BuildHeader("Modified files:"));
                            foreach (var modFile in report.ModifiedFiles)
                            {
                                logWriter.WriteLine("- " + modFile);
                            }
                        }

                        if (report.MissingFiles.Count > 0)
                        {
                            logWriter.Write(BuildHeader("Missing files:"));
                            foreach (var missFile in report.MissingFiles)
                            {
                                logWriter.WriteLine("- " + missFile);
                            }
                        }

                        var onlyEmptyMissingEndPaths = GetOnlyEmptyMissingEndPaths(report.MissingFolders.ToList(), report.MissingFiles.ToList());
                        if (onlyEmptyMissingEndPaths.Count > 0)
                        {
                            logWriter.Write(BuildHeader("Missing folders:"));
                            foreach (var missFolder in onlyEmptyMissingEndPaths)
                            {
                                logWriter.WriteLine("- " + missFolder);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures, including being unable to create the folder, are only logged, and
                    // the file name is still returned even if the file is partial or absent.
                    _logger.Error("Exception occurred in WriteReport, Message: " + ex.Message);
                }
            }

            return warningLogFilename;
        }

        private string BuildHeader(ProcessReport report, string finaldestinationRootFolder)
        {
            StringBuilder sb = new StringBuilder(VersionInfo);
            sb.AppendLine();
            sb.AppendLine();
            // A single source is printed on one line with its volume; any other count, including
            // zero, prints a "Sources:" list, which is empty when there are none.
            if (report.Sources.Length == 1)
            {
                sb.AppendLine($"Source: {report.SourceVolume} {report.Sources[0]}");
            }
            else
            {
                sb.AppendLine("Sources:");
                foreach (var source in report.Sources)
                {
                    sb.AppendLine($"- {source}");
                }
            }
            sb.AppendLine($"Destination: {finaldestinationRootFolder}");
            return sb.ToString();
        }

        private string BuildHeader(string headerToBuild)
        {
            // The leading blank line separates each section title from the text before it.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(headerToBuild);
            return sb.ToString();
        }

        public static System.Collections.Generic.List<string> GetOnlyEmptyMissingEndPaths(System.Collections.Generic.List<string> missingFolders, System.Collections.Generic.List<string> missingFiles)
        {
            var result = new System.Collections.Generic.List<string>();
            // A folder is kept only if no other missing folder lies below it and no missing file
            // path begins with its text. For example, folders "/a", "/a/b" and "/c" with file
            // "/a/b/x.mov" keep only "/c": "/a" has "/a/b" below it, and "/a/b" prefixes the file.
            foreach (string folder in missingFolders)
            {
                // The folder test requires a separator plus at least one more character, so a
                // folder never excludes itself. The file test is a plain prefix match with no
                // separator.
                if (missingFolders.Exists(f => f.Length > folder.Length +1 && f.StartsWith(folder + Path.DirectorySeparatorChar)) || 
                    missingFiles.Exists(f => f.Length >= folder.Length && f.StartsWith(folder)))
                    continue;
                result.Add(folder);
            }
            return result;
        }
    }
}
