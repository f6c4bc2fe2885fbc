/*
 * Base class for MHL verification report builders. It keeps the source node and the MHL file path,
 * builds the application and OS version string at construction, and offers a timestamped report
 * file name. Subclasses implement WriteReport from IMhlReportBuilder for a
 * ProcessMhlVerificationReport. Unlike LogBuilderBase, the file name has no volume labels, so its
 * length is not trimmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using IBusinessLogic.Entities.Nodes;
using log4net;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace ExecutionLogging.Interfaces
{
    abstract class MhlVerificationLogBuilderBase : IMhlReportBuilder
    {
        /// <summary>
        /// DeclaringType here is this base class, so every derived verification builder shares one
        /// logger name.
        /// </summary>
        protected static readonly ILog _logger = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        protected SourceNode _sourceNode;

        #region IMhlReportBuilder

        public abstract string WriteReport(ProcessMhlVerificationReport report, HashSet<string> mhlScopes = null);

        #endregion

        #region IReportBuilder

        /// <summary>
        /// Protected, so only derived builders can construct it.
        /// </summary>
        protected MhlVerificationLogBuilderBase(string mhlFilePath, SourceNode sourceNode)
        {
            _sourceNode = sourceNode;
            MhlFilePath = mhlFilePath;

            // Built in the same format as LogBuilderBase: app name by licence, friendly version,
            // release type only outside Release builds, revision, then OS description and build.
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

        /// <summary>
        /// For example, a title of "Verify " gives "Verify &lt;year&gt;-&lt;MM&gt;-&lt;dd&gt; at
        /// &lt;H&gt;.&lt;mm&gt;.&lt;ss&gt;" followed by the extension; the hour is not padded.
        /// </summary>
        public virtual string BuildFileName(string title, string fileExtension)
        {
            var sb = new StringBuilder(title);
            var now = DateTime.Now;
            sb.Append($"{now.Year}-{now.Month.EnsureTwoDigits()}-{now.Day.EnsureTwoDigits()}");
            sb.Append(" at ");
            sb.Append($"{now.Hour}.{now.Minute.EnsureTwoDigits()}.{now.Second.EnsureTwoDigits()}");

            // Invalid file-name characters are removed from the title and the timestamp before any
            // extension is added.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                sb.Replace(invalidChar.ToString(), string.Empty);
            }

            // Each run of non-alphanumeric characters becomes one underscore, and the extension is
            // appended unchanged afterwards.
            if (SettingProvider.Instance.GetValue<bool>("ForceUnderscores"))
            {
                var regex = new Regex("[^a-zA-Z0-9]+");
                return regex.Replace(sb.ToString(), "_") + fileExtension;
            }

            sb.Append(fileExtension);
            return sb.ToString();
        }

        #endregion

        public string VersionInfo { get; private set; }
        public string MhlFilePath { get; private set; }
    }
}
