/*
 * A WPF control that shows one MHL verification job, taken from its DataContext. When the
 * DataContext changes, the control detaches from the previous job, caches the new one as Job,
 * fills in the status text and log flag, and then subscribes to the job's PropertyChanged. Later
 * job changes pass through VerificationJob_PropertyChanged, which either rebuilds the status,
 * recomputes the ETA or re-raises the change for bindings. The cancel, show-file and status-text
 * clicks are handed to the job or to file-system helpers. Dispose detaches from the current job.
 */
using IBusinessLogic.Entities.Job;
using log4net;
using Localization;
using Resources.Types;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for MhlVerificationEntity.xaml
    /// </summary>
    public partial class MhlVerificationEntity : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Used only to report a job status that the switch in SetVerificationInfo does not handle.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name; VerificationJob_PropertyChanged
        /// instead passes names explicitly to re-raise job properties.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public System.Windows.Media.Imaging.BitmapImage Image { get; private set; } = default!;

        public IMhlVerificationJob Job { get; private set; } = default!;

        /// <summary>
        /// These read DataContext on every get instead of the cached Job, so a binding gets fresh
        /// values when VerificationJob_PropertyChanged re-raises ReadProgress or
        /// VerificationProgress.
        /// </summary>
        public int ReadProgress => (DataContext as IMhlVerificationJob).ReadProgress;
        public int VerificationProgress => (DataContext as IMhlVerificationJob).VerificationProgress;

        /// <summary>
        /// The displayed source path is the source node's CalculatedLabel, not a raw file-system
        /// path.
        /// </summary>
        public string SourceFolderPath => (DataContext as IMhlVerificationJob).SourceNode.CalculatedLabel;
        public IBusinessLogic.Entities.Nodes.SourceNode? SourceNode => (DataContext as IMhlVerificationJob).SourceNode;

        public string MhlFileName
        {
            get
            {
                IMhlVerificationJob mhlVerificationJob = (DataContext as IMhlVerificationJob)!;
                // ASC MHL: shorten path to last 2 folders + file
                if (mhlVerificationJob.MHLType == MHLType.ASC_MHL)
                {
                    // Splitting on both separators handles paths that mix slashes; the join below
                    // uses only the platform separator.
                    string[] pathParts = mhlVerificationJob.MhlFilePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (pathParts.Length > 2)
                    {
                        // Example: "a/b/c/d/file.mhl" gives five parts, so the result is
                        // "c\d\file.mhl" on Windows. Paths with two or fewer parts fall through to
                        // the plain file name.
                        return string.Join(Path.DirectorySeparatorChar, pathParts[^3], pathParts[^2], pathParts[^1]);
                    }
                }

                // Other MHL types show only the file name.
                return Path.GetFileName(mhlVerificationJob.MhlFilePath);
            }
        }
        

        /// <summary>
        /// Each setter below raises PropertyChanged only when the value actually differs, so
        /// repeated job events do not cause needless binding refreshes.
        /// </summary>
        private string _verificationStatus = string.Empty;
        public string VerificationStatus
        {
            get => _verificationStatus;
            set
            {
                if (_verificationStatus != value)
                {
                    _verificationStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Null until SetETA first runs; after that, an empty string means no estimate is shown.
        /// </summary>
        private string? _verificationETA;
        public string? VerificationETA
        {
            get => _verificationETA;
            set
            {
                if (_verificationETA != value)
                {
                    _verificationETA = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _ellipsisVisible;
        public bool EllipsisVisible
        {
            get => _ellipsisVisible;
            set
            {
                if (_ellipsisVisible != value)
                {
                    _ellipsisVisible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _mhlVerificationLogAvailable;
        public bool MhlVerificationLogAvailable
        {
            get => _mhlVerificationLogAvailable;
            set
            {
                if (_mhlVerificationLogAvailable != value)
                {
                    _mhlVerificationLogAvailable = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public MhlVerificationEntity()
        {
            InitializeComponent();

            DataContextChanged += MhlVerificationEntity_DataContextChanged;
        }

        private void MhlVerificationEntity_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing first ensures the previous job's events stop updating this control
            // after a DataContext swap.
            if (Job != null)
            {
                Job.PropertyChanged -= VerificationJob_PropertyChanged;
            }
            // The null-forgiving operator only silences the compiler; a DataContext that is not a
            // verification job yields null, and the block below is skipped.
            Job = (DataContext as IMhlVerificationJob)!;

            if (Job != null)
            {
                Image = UIDefines.MhlFile;

                // Status and log flag are set before subscribing; the ETA stays unset until the
                // job reports an ExpectedTimeRemaining or Status change.
                SetVerificationInfo();
                MhlVerificationLogAvailable = Job.MhlVerificationLogAvailable;

                Job.PropertyChanged += VerificationJob_PropertyChanged;
            }
        }

        /// <summary>
        /// Turns Job.Status into localized text plus an ellipsis flag; both properties are assigned
        /// together at the end so they always match.
        /// </summary>
        private void SetVerificationInfo()
        {
            // Only the transitional states (EXECUTING, CANCELING, FINISHING) show the animated
            // ellipsis; plain Idle does not.
            bool showEllipsis = false;

            string status = string.Empty;

            switch (Job.Status)
            {
                case JobStatus.CREATED:
                    status = Localized.MhlVerificationStatusWaitingToStart;
                    break;

                case JobStatus.EXECUTING:
                    status = Localized.MhlVerificationStatusPreparing;
                    showEllipsis = true;
                    break;

                case JobStatus.Idle:
                    status = Localized.MhlVerificationStatusPreparing;
                    break;

                case JobStatus.ActiveTransfer:
                    // During ActiveTransfer the status line shows the file being verified instead
                    // of a fixed phrase.
                    status = Job.CurrentFile;
                    break;

                case JobStatus.CANCELING:
                    status = Localized.MhlVerificationStatusCanceling;
                    showEllipsis = true;
                    break;

                case JobStatus.CANCELED:
                    // Example: a cancel with error description "X" shows the localized canceled
                    // text followed by " - X"; a blank description shows the text alone.
                    status = string.IsNullOrWhiteSpace(Job.GetErrorDescription()) ? Localized.MhlVerificationStatusCanceled : Localized.MhlVerificationStatusCanceled + " - " + Job.GetErrorDescription();
                    break;

                case JobStatus.FINISHING:
                    status = Localized.MhlVerificationStatusFinishing;
                    showEllipsis = true;
                    break;

                case JobStatus.Warning:
                    status = Localized.MhlVerificationStatusCompletedWithWarnings;
                    break;

                case JobStatus.FAILED:
                    status = Localized.MhlVerificationStatusError;
                    break;

                case JobStatus.FINISHED:
                case JobStatus.Completed:
                    status = Localized.MhlVerificationStatusCompleted;
                    break;

                default:
                    // An unmapped status leaves the text empty and the ellipsis hidden.
                    _logger.ErrorFormat("MHL Verification Job Status '{0}' is not present in the translation table", Job.Status);
                    break;
            }

            EllipsisVisible = showEllipsis;
            VerificationStatus = status;
        }

        private void VerificationJob_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Events with no sender are ignored.
            if (sender == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(IMhlVerificationJob.CurrentFile):
                    // The whole status mapping is re-run, though only the ActiveTransfer case
                    // reads CurrentFile.
                    SetVerificationInfo();
                    break;

                case nameof(IMhlVerificationJob.ExpectedTimeRemaining):
                    SetETA();
                    break;

                case nameof(IMhlVerificationJob.Status):
                    NotifyPropertyChanged("VerificationInProgress");
                    // A status change refreshes both the text and the ETA, because SetETA shows a
                    // time only while ActiveTransfer.
                    SetVerificationInfo();
                    SetETA();
                    break;

                case nameof(IMhlVerificationJob.MhlVerificationLogAvailable):
                    // Mirrors the job's flag into this control's own notifying property.
                    MhlVerificationLogAvailable = Job.MhlVerificationLogAvailable;
                    break;

                case nameof(IMhlVerificationJob.ReadProgress):
                case nameof(IMhlVerificationJob.TotalFilesToProcess):
                case nameof(IMhlVerificationJob.VerificationProgress):
                    // Re-raised under the same name so bindings on the DataContext-reading getters
                    // re-query the job.
                    NotifyPropertyChanged(e.PropertyName);
                    break;
            }
        }

        /// <summary>
        /// The time left is shown while the manifest's files are verified and the speed gives an
        /// estimate; a negative estimate means none yet.
        /// </summary>
        private void SetETA()
        {
            // Example: ActiveTransfer with 90 seconds left shows the formatted span, and zero is
            // shown as well; any other status or a negative span gives an empty string.
            VerificationETA = Job is { Status: JobStatus.ActiveTransfer } && Job.ExpectedTimeRemaining >= TimeSpan.Zero
                ? Job.ExpectedTimeRemaining.ToFormattedString()
                : string.Empty;
        }

        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the text changes when the job reports CANCELING and
            // later CANCELED.
            Job.Cancel();
        }

        public void Dispose()
        {
            // After this, Job is null, so job events no longer reach this control.
            Job.PropertyChanged -= VerificationJob_PropertyChanged;
            Job = null!;
        }

        private void ButtonShowClick(object sender, RoutedEventArgs e)
        {
            string mhlFilePath = (DataContext as IMhlVerificationJob).MhlFilePath;

            // An existing file is shown selected in the native file browser; otherwise
            // Explorer.exe is started with the path as its argument.
            if (FileFolderHelper.FileOrFolderExists(mhlFilePath))
            {
                FileFolderHelper.ShowItemsInNativeFileBrowser([mhlFilePath]);
            }
            else
            {
                ProcessHelper.StartProcess("Explorer.exe", mhlFilePath);
            }
        }

        private void TextStatus_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the status text asks the job to open its verification log.
            Job.OpenMhlVerificationLog();
        }
    }
}
