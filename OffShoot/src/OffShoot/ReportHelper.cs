/*
 * Builds a report for folders selected in the storage browser by running an external command-line
 * tool that sits beside the entry assembly, then prints the tool's HTML output to PDF.
 * GenerateReport checks the selection for JSON files and derives a file name. It then asks for
 * confirmation, may wait for background metadata and thumbnail jobs, runs the tool and reports the
 * outcome through dialogs. GetUniqueFileName keeps earlier reports from being overwritten. The
 * settings helpers turn the stored logo, title and note into one JSON string that is passed to the
 * tool.
 */
using ExecutionLogging;
using IBusinessLogic.Entities.Nodes;
using Localization;
using log4net;
using OffShoot.Dialogs;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.StorageBrowser;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels;
using Constants = FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.PDF;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace OffShoot;

internal static class ReportHelper
{
    /// <summary>
    /// One logger, named after the declaring type, is shared by every call in this class.
    /// </summary>
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

    /// <summary>
    /// Only report-request events are handled; any other event type returns at once, without a
    /// dialog.
    /// </summary>
    public static async Task GenerateReport(StorageBrowserEventArgs eventArgs, Window owner)
    {
        if (eventArgs.EventType is Constants.EventType.GenerateReport)
        {
            // Blocks on the selection lookup with Result to get the full paths. The order of this
            // list decides the report name below, while only the qualifying folders are sent to
            // the tool.
            List<string> paths = [.. (eventArgs.EventData as FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.IIndexDirectory).GetSelectedItems().Result.Select(x => x.FullPath)];

            bool jsonNotFound = false;
            List<string> pathsToProcess = [];
            // Only folders are considered, so selected files are skipped without a message. Each
            // folder is scanned recursively, so a folder that has JSON only in a subfolder still
            // qualifies.
            paths.ForEach(path =>
            {
                if (FenleNex.Win.SharedDependencies.Utilities.FileSystem.FileFolderHelper.IsFolder(path))
                {
                    int count = Directory.GetFiles(path, $"*.json", SearchOption.AllDirectories).Length;

                    // A single folder without JSON is enough to fail the whole report, even if the
                    // other selected folders qualify.
                    if (count == 0)
                    {
                        _logger.Warn($"No JSON files found in {path}");

                        jsonNotFound = true;
                    }
                    else
                    {
                        pathsToProcess.Add(path);
                    }
                }
            });

            // Also fails when no selected path was a folder at all; for example, a selection of
            // only files leaves pathsToProcess empty.
            jsonNotFound |= pathsToProcess.Count == 0;

            if (jsonNotFound)
            {
                AlertDialog.ShowCustomDialog(owner, Localization.Localized.ReportFailedTitle, Localization.Localized.ReportFailedDescription, [new(Localization.Localized.AlertOk, true, 0)]);
            }
            else
            {
                string reportDescription = Localization.Localized.CreateReportDescription;
                // The trailing space separates the fixed prefix from the folder part that is
                // appended below.
                string reportFileName = $"OffShoot Report ";

                // Selecting the transfer log root names the report after its subfolders. With
                // subfolders A and B the name is "OffShoot Report A - B", and with only A it is
                // "OffShoot Report A". First and last follow the order that
                // Directory.GetDirectories returns.
                if (paths.First().Equals(ExecutionLog.TransferLogFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    string[] subfolders = Directory.GetDirectories(paths.First());
                    string firstFolder = subfolders.FirstOrDefault().Split(Path.DirectorySeparatorChar).Last();
                    reportFileName += firstFolder;

                    if (subfolders?.Length > 1)
                    {
                        string lastFolder = subfolders.LastOrDefault().Split(Path.DirectorySeparatorChar).Last();
                        reportFileName += $" - {lastFolder}";
                    }
                }
                else
                {
                    // Folder names are taken from the last path segment.
                    string label = paths.First().Split(Path.DirectorySeparatorChar).Last();

                    // A single folder also changes the confirmation text to name that folder.
                    // Several folders keep the generic text and give a name such as "OffShoot
                    // Report first - last", taken from the first and last selected paths.
                    if (paths.Count == 1)
                    {
                        reportDescription = Localization.Localized.CreateReportDescriptionSingleFolder + " " + label + "?";
                        reportFileName += label;
                    }
                    else
                    {
                        string lastFolderWithinList = paths.Last().Split(Path.DirectorySeparatorChar).Last();
                        reportFileName += $"{label} - {lastFolderWithinList}";
                    }
                }

                // Reports go to a Reports folder under the application data folder, which is
                // created if it does not exist.
                var reportFolder = Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Reports");
                FileFolderHelper.CreateFolderIfNotExists(reportFolder);

                string reportOutputPath = Path.Combine(reportFolder, $"{reportFileName}.html");
                string reportPdfOutputPath = Path.Combine(reportFolder,$"{reportFileName}.pdf");

                // Each name is made unique on its own, so the HTML and PDF can get different
                // numbers when only one of them already exists.
                string uniqueReportOutputPath = GetUniqueFileName(reportOutputPath);
                string uniqueReportPdfOutputPath = GetUniqueFileName(reportPdfOutputPath);

                string customReportFileInformation = GetCustomReportSettings();
                // The "generated by" line is made of the Pro or standard application name, the
                // friendly version and the OS description. It is passed to the tool as one
                // argument.
                string generatedBy = $"{(SettingProvider.Instance.IsProLicence ? SettingProvider.Instance.AppNamePro : SettingProvider.Instance.AppName)} {FenleNex.Win.SharedDependencies.Utilities.Formatting.VersionFormatting.ToFriendlyString(SettingProvider.Instance.ApplicationVersion, false)} - on {FenleNex.Win.SharedDependencies.Utilities.Enums.EnumHelper.GetEnumDescription(SettingProvider.Instance.OSVersion)}";

                var reportProcess = new Process();
                // The tool is looked up next to the entry assembly, not in the current working
                // folder.
                reportProcess.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "reports-cli.exe");

                // The argument order is: generate, one -d pair per qualifying folder, -o with the
                // HTML path, --generated-by, and --settings. ArgumentList passes each entry as a
                // separate argument, so paths and JSON that contain spaces or quotes arrive
                // intact.
                List<string> reportArguments = ["generate"];
                foreach (string pathToProcess in pathsToProcess)
                {
                    reportArguments.Add("-d");
                    reportArguments.Add(pathToProcess);
                }
                reportArguments.Add("-o");
                reportArguments.Add(uniqueReportOutputPath);
                reportArguments.Add("--generated-by");
                reportArguments.Add(generatedBy);
                reportArguments.Add("--settings");
                reportArguments.Add(customReportFileInformation);

                reportProcess.StartInfo.ArgumentList.Clear();
                foreach (string argument in reportArguments)
                {
                    reportProcess.StartInfo.ArgumentList.Add(argument);
                }
                reportProcess.StartInfo.CreateNoWindow = true;
                reportProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // UseShellExecute has to be false, or the stream redirection below is not allowed.
                reportProcess.StartInfo.UseShellExecute = false;
                reportProcess.StartInfo.RedirectStandardError = true;
                reportProcess.StartInfo.RedirectStandardOutput = true;

                // Set by the progress dialog's Cancel button. It is read only in the wait loop and
                // in the check just before the tool is launched.
                bool reportGenerationCanceled = false;

                // The progress dialog is built before confirmation but is shown only if the user
                // picks Create.
                AlertDialog alertProgress = new(owner, Localization.Localized.GenerateReportTitle, "",
                    [
                        new Tuple<string, bool, Action>(Localization.Localized.AlertCancel, false, () => { reportGenerationCanceled = true; })
                    ]);

                // The result is the number paired with the clicked button: 0 for Create and 1 for
                // Cancel.
                int result = AlertDialog.ShowCustomDialog(owner, Localization.Localized.CreateReportTitle, reportDescription, [new(Localization.Localized.AlertCreate, true, 0), new(Localization.Localized.AlertCancel, false, 1)]);

                if (result == 0)
                {
                    alertProgress.Show();

                    // wait for running metadata and thumbnail jobs when today's folder is part of the report
                    string todayFolder = DateTime.Now.ToString("yyyy-MM-dd");

                    // For the transfer log root, today's local date is looked for among its
                    // subfolder names; otherwise it is compared with the last segment of each
                    // selected path.
                    bool includesToday = paths.First().Equals(ExecutionLog.TransferLogFolder, StringComparison.InvariantCultureIgnoreCase)
                        ? Directory.GetDirectories(paths.First()).Any(d => Path.GetFileName(d).Equals(todayFolder, StringComparison.OrdinalIgnoreCase))
                        : paths.Any(p => p.Split(Path.DirectorySeparatorChar).Last().Equals(todayFolder, StringComparison.OrdinalIgnoreCase));

                    if (includesToday)
                    {
                        // Polls once a second until the engine reports no jobs in progress or the
                        // user cancels. Awaiting Task.Delay lets the UI handle the Cancel click
                        // between checks.
                        while (BusinessLogic.Engine.LANRINIAEngineProvider.Instance.MetadatAndThumbnailJobsInProgressCount > 0 && !reportGenerationCanceled)
                        {
                            await Task.Delay(1000);
                        }
                    }

                    if (!reportGenerationCanceled)
                    {
                        // Starts as a completed empty result, so the failure branch can await it
                        // even when Start threw.
                        Task<string> errorTask = Task.FromResult(string.Empty);
                        bool reportProcessStarted = false;
                        try
                        {
                            reportProcess.Start();
                            reportProcessStarted = true;
                            // Both redirected streams are read asynchronously before WaitForExit.
                            // If either pipe filled up without being read, the tool would block on
                            // writing and the wait would never end.
                            errorTask = reportProcess.StandardError.ReadToEndAsync();
                            _ = reportProcess.StandardOutput.ReadToEndAsync();
                            // WaitForExit blocks the calling thread until the tool finishes, and
                            // the progress dialog stays open meanwhile.
                            reportProcess.WaitForExit();
                        }
                        catch (Exception exception)
                        {
                            _logger.Error($"Error starting Report CLI: {exception.Message}");
                        }

                        AlertDialog.CloseDialogObject(alertProgress);

                        // ExitCode is read only after a successful Start, because Process throws
                        // when asked for the exit code of a process that never started. Only exit
                        // code 0 counts as success.
                        if (reportProcessStarted && reportProcess.ExitCode == 0)
                        {
                            var pdfPrintSettings = new PdfPrintSettings { MarginType = FenleNex.Win.SharedDependencies.Utilities.PDF.MarginType.Default };
                            
                            // Printing uses a cache folder taken from the settings. A failed print
                            // is reported, but the created dialog still follows, since the HTML
                            // report exists.
                            var res = await PdfPrinter.Print(uniqueReportOutputPath, uniqueReportPdfOutputPath, pdfPrintSettings, SettingProvider.PDFWebviewCachePath);
                            if (!res)
                            {
                                _logger.Info("Failed to print report to PDF.");
                                AlertDialog.ShowDialog(owner,
                                Localization.Localized.PDFCreationFailureTitle,
                                Localization.Localized.PDFCreationFailureDescription, MessageBoxButton.OK);
                            }

                            // Dismiss returns 2 and does nothing. Open returns 0 and opens the
                            // HTML file; Explorer returns 1 and opens the Reports folder.
                            int reportResult = AlertDialog.ShowCustomDialog(owner, Localization.Localized.ReportCreatedTitle, "",
                                [new(Localization.Localized.AlertDismiss, true, 2), new(Localization.Localized.ReportCreatedOpen, true, 0), new(Localization.Localized.ReportCreatedExplorer, true, 1)]);

                            if (reportResult == 0)
                            {
                                FileFolderHelper.ShowFileInWindowsDefaultApplication(uniqueReportOutputPath);
                            }
                            else if (reportResult == 1)
                            {
                                ProcessHelper.StartProcess("Explorer.exe", Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Reports"));
                            }
                        }
                        else
                        {
                            // stderr and stdout are both drained while the CLI runs; only stderr
                            // is logged.
                            string error = await errorTask;
                            // Both a non-zero exit and a failed start end up here; after a failed
                            // start the logged text is empty.
                            _logger.Error(error);
                            AlertDialog.ShowCustomDialog(owner, Localization.Localized.ReportFailedTitle, Localization.Localized.ReportFailedDescription, [new(Localization.Localized.AlertOk, true, 0)]);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts " (2)", " (3)" and so on before the extension until no file or folder has the name.
    /// For example, if Report.html and Report (2).html exist, the result is Report (3).html. Each
    /// try is built from the original name, so the suffixes do not stack.
    /// </summary>
    private static string GetUniqueFileName(string fileName)
    {
        string uniqueFileName = fileName;
        int counter = 2;
        bool saveDialogIsBeingHandled = false;
        while (!saveDialogIsBeingHandled && FileFolderHelper.FileOrFolderExists(uniqueFileName))
        {
            uniqueFileName = Path.Combine(Path.GetDirectoryName(fileName), $"{Path.GetFileNameWithoutExtension(fileName)} ({counter++}){Path.GetExtension(fileName)}");
        }

        return uniqueFileName;
    }

    private static string GetCustomReportSettings()
    {
        // Newtonsoft writes null members by default, so an unset value is sent as JSON null, e.g.
        // {"LogoPathAbsolute":null,"Title":"T","Note":null}.
        return Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            LogoPathAbsolute = GetLogoPath(),
            Title = GetTitle(),
            Note = GetNote()
        });
    }

    private static string GetLogoPath()
    {
        // The stored value is a name relative to the application data folder; an absolute path
        // passes through Path.Combine unchanged. Returns null when the setting is blank or the
        // file is missing, so the tool gets no logo rather than a path that does not exist.
        string logoName = SettingProvider.Instance.GetValue<string>("ReportingLogo");
        if (!string.IsNullOrWhiteSpace(logoName))
        {
            string logoPath = Path.Combine(SettingProvider.OffShootApplicationDataFolder, logoName);

            if (File.Exists(logoPath))
            {
                return logoPath;
            }
        }

        return null;
    }

    private static string GetTitle()
    {
        // Blank or whitespace-only values become null, so no empty title is serialized; GetNote
        // follows the same rule for the note.
        string title = SettingProvider.Instance.GetValue<string>("ReportingTitle");
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }

    private static string GetNote()
    {
        string note = SettingProvider.Instance.GetValue<string>("ReportingNote");
        return string.IsNullOrWhiteSpace(note) ? null : note;
    }
}
