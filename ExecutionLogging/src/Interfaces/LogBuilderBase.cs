/*
 * Base class for copy-job report builders. It keeps the source and destination nodes and a flag
 * for whether files were moved. It builds an application and OS version string once, at
 * construction, from SettingProvider. It also supplies a timestamped, length-limited report file
 * name and a helper that copies a written report into a folder. Subclasses implement WriteReport,
 * which receives the ProcessReport, the final destination root, a flag for writing there, and
 * optional MHL scopes and parsed clips.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Nodes;
using log4net;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// Abstract class providing a common implementation
    /// for <see cref="IReportBuilder"/> implementations called LogBuilders.
    /// </summary>
    abstract class LogBuilderBase : IReportBuilder
    {
        /// <summary>
        /// Outcome categories that derived builders can use to group files.
        /// </summary>
        protected enum FileProcessType
        {
            TRANSFERRED,
            SKIPPED,
            FILTERED,
            MOVED,
            NOT_TRANSFERRED,
            FAILED_VERIFICATION,
            COULD_NOT_TRANSFER
        }

        /// <summary>
        /// Created in a static initializer, so DeclaringType is LogBuilderBase and every derived
        /// builder logs under that one name.
        /// </summary>
        protected static readonly ILog _logger = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        protected bool _filesMoved;
        protected SourceNode _sourceNode;
        protected DestinationNode _destinationNode;


        #region IReportBuilder

        public LogBuilderBase(SourceNode sourceNode, DestinationNode destinationNode, bool filesMoved)
        {
            _sourceNode = sourceNode;
            _destinationNode = destinationNode;
            _filesMoved = filesMoved;

            // Produces "<app> <friendly version> [<release type>] (<revision>) - <OS description>
            // (<OS build>)"; the Pro app name is used under a Pro licence, and the release type
            // appears only for non-Release builds.
            var versionInfoSb = new StringBuilder();
            string appName = SettingProvider.Instance.IsProLicence
                ? SettingProvider.Instance.AppNamePro
                : SettingProvider.Instance.AppName;
            var versionInfo = SettingProvider.Instance.ApplicationVersion;
            versionInfoSb.Append($"{appName} {versionInfo.ToFriendlyString(false)}");
            if (SettingProvider.AppReleaseType != FenleNex.Win.SharedDependencies.UpdateController.Types.ReleaseTypeEnum.Release)
            {
                versionInfoSb.Append($" {SettingProvider.AppReleaseType.ToString()}");
            }
            versionInfoSb.Append($" ({versionInfo.Revision})");
            versionInfoSb.Append($" - {SettingProvider.Instance.OSVersion.GetEnumDescription()} ({SettingProvider.Instance.OSVersionBuild})");
            VersionInfo = versionInfoSb.ToString();
        }

        public virtual string BuildFileName(string title, string fileExtension)
        {
            // Max name length 255
            // Best effort to shorten to 240 chars
            // Including Volume Names and Source name
            var sb = new StringBuilder(title);
            var now = DateTime.Now;
            // Month, day, minute and second go through EnsureTwoDigits, but the hour does not, so
            // the time reads like "<year>-<MM>-<dd> at <H>.<mm>.<ss>".
            sb.Append($"{now.Year}-{now.Month.EnsureTwoDigits()}-{now.Day.EnsureTwoDigits()}");
            sb.Append(" at ");
            sb.Append($"{now.Hour}.{now.Minute.EnsureTwoDigits()}.{now.Second.EnsureTwoDigits()}");
            // The cascading source label takes precedence; the display label is used only when it
            // is null.
            var sourceVol = _sourceNode.CascadingSourceLabel ?? _sourceNode.DisplayLabel;
            var destVol = _destinationNode.Storage.VolumeName;
            // Trims one character at a time from the longer label, or from the destination label
            // on a tie, until the name plus both labels fit in 240. Example: a 40-character name
            // with labels of 150 and 100 leaves both labels at 100. The " - " separators and the
            // extension are added after this check.
            while (sb.Length + sourceVol.Length + destVol.Length > 240)
            {
                if (sourceVol.Length > destVol.Length)
                {
                    sourceVol = sourceVol.Remove(sourceVol.Length - 1, 1);
                }
                else
                {
                    destVol = destVol.Remove(destVol.Length - 1, 1);
                }
            }
            sb.Append($" - {sourceVol}");
            sb.Append($" - {destVol}");
            // Invalid characters are stripped after the labels are appended, so characters in
            // volume names are cleaned too.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                sb.Replace(invalidChar.ToString(), string.Empty);
            }

            // With ForceUnderscores set, each run of non-alphanumeric characters, including
            // spaces, dots and dashes in the timestamp, becomes a single underscore. The extension
            // is appended afterwards, so its dot survives.
            if (SettingProvider.Instance.GetValue<bool>("ForceUnderscores"))
            {
                var regex = new Regex("[^a-zA-Z0-9]+");
                return regex.Replace(sb.ToString(), "_") + fileExtension;
            }

            sb.Append(fileExtension);
            return sb.ToString();
        }

        /// <summary>
        /// Copies the file into the folder, which is created when missing. A name already taken
        /// there gets a " (n)" suffix.
        /// </summary>
        protected void CopyToFolder(string folder, string file)
        {
            FileFolderHelper.CreateFolderIfNotExists(folder);
            // Only the last segment of the source path is kept as the new name, and the source
            // file stays where it is.
            File.Copy(file, FilenameFormatting.EnsureValidFileName(folder, Path.GetFileName(file)));
        }

        #endregion

        /// <summary>
        /// Set once, by the constructor.
        /// </summary>
        public string VersionInfo { get; private set; }

        /// <summary>
        /// Returns a string; mhlScopes and clips default to null.
        /// </summary>
        public abstract string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, System.Collections.Generic.HashSet<string> mhlScopes = null, System.Collections.Generic.List<FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.HermesParsedClip> clips = null);
    }
}
