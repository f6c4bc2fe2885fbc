/*
 * A WPF user control that shows one transfer job. It takes the job from its DataContext, listens
 * to the job's PropertyChanged events, and turns status, progress, remaining time and failure
 * reasons into localized strings that it raises through its own PropertyChanged. On each
 * DataContext change it unhooks the previous job before hooking the new one, so at most one job
 * drives the control; Dispose unhooks and drops the job. Button and click handlers pass cancel,
 * restart, show-folder and open-log requests to the job or the engine.
 */
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using Localization;
using Resources.Types;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for TransferEntity.xaml
    /// </summary>
    public partial class TransferEntity : UserControl, INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public BitmapImage? DiskImage { get; private set; }
        public ITransfer? Job { get; private set; }

        /// <summary>
        /// The label and progress getters read DataContext on every call rather than the cached
        /// Job, and give null, or 0 for progress, when no transfer is bound.
        /// </summary>
        public string? SourceLabel => (DataContext as ITransfer)?.SourceNode.DisplayLabel;
        public string? CalculatedLabel => (DataContext as ITransfer)?.SourceNode.CalculatedLabel;
        public string? CascadingSourceLabel => (DataContext as ITransfer)?.SourceNode.CascadingSourceLabel;
        public string? DestinationLabel => (DataContext as ITransfer)?.DestinationNode.DisplayLabel;
        public int CopyProgress => (DataContext as ITransfer)?.CopyProgress ?? 0;
        public int ValidationProgress => (DataContext as ITransfer)?.ValidationProgress ?? 0;
        /// <summary>
        /// True only when the job is CANCELED and its error description equals exactly the
        /// localized already-transferred reason text.
        /// </summary>
        private bool _alreadyTransferred => (DataContext as ITransfer)?.Status == JobStatus.CANCELED && (DataContext as ITransfer)?.GetErrorDescription() == Localized.TransferCanceledReasonAlreadyTransferred;
        /// <summary>
        /// With no transfer in DataContext, the lifted comparison of a null Guid? against
        /// Guid.Empty yields true.
        /// </summary>
        public bool CascadingTransfer => (DataContext as ITransfer)?.TransferGroup.CascadingId != Guid.Empty;

        private string? _finalDestinationPath;
        public string? FinalDestinationPath
        {
            get => _finalDestinationPath;
            set { _finalDestinationPath = value; NotifyPropertyChanged();  }
        }

        private string? _transferETA;
        public string? TransferETA
        {
            get => _transferETA;
            set { _transferETA = value; NotifyPropertyChanged(); }
        }

        private string? _transferInfo;
        public string? TransferInfo
        {
            get => _transferInfo;
            // Unlike the other setters, this one raises PropertyChanged only when the text
            // actually differs, so repeated SetTransferInfo calls that produce the same text stay
            // silent.
            set { if(_transferInfo != value) { _transferInfo = value; NotifyPropertyChanged(); } }
        }

        private bool _transferInfoLinkActive;
        public bool TransferInfoLinkActive
        {
            get => _transferInfoLinkActive;
            set { _transferInfoLinkActive = value; NotifyPropertyChanged(); }
        }


        private bool _ellipsisVisible;
        public bool EllipsisVisible
        {
            get => _ellipsisVisible;
            set { _ellipsisVisible = value; NotifyPropertyChanged(); }
        }
        /// <summary>
        /// The logger is named after the declaring class, found by reflection on the static
        /// initializer.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);

        public TransferEntity()
        {
            InitializeComponent();
            DataContextChanged += TransferEntity_DataContextChanged;
        }

        private void TransferEntity_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the old job first keeps its later events from updating a control
            // that now shows another job.
            if (Job is not null)
            {
                Job.PropertyChanged -= TransferJob_PropertyChanged;
            }
            // Job becomes null when the new DataContext is not an ITransfer, and then nothing is
            // subscribed.
            Job = DataContext as ITransfer;

            if (Job is { })
            {
                // Initial image, path and status text are computed before subscribing, so the
                // control is filled even if the job raises no further events.
                DiskImage = UIDefines.DetermineNodeImage(Job.SourceNode);
                // Trim removes backslashes at both ends, so a relative path of "\Clips\Day1\" is
                // shown as "Clips\Day1".
                FinalDestinationPath = Job.DestinationNode.Storage.GetRelativePathFromRoot(Job.FinalDestinationRoot).Trim('\\');
                SetTransferInfo();
                Job.PropertyChanged += TransferJob_PropertyChanged;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetTransferInfo()
        {
            bool alsoSetEllipsis = false;
            string transferInfo = string.Empty;
            // Requires a bound Job; both callers reach here only with a job present.
            switch (Job!.Status)
            {
                case JobStatus.None:
                    transferInfo = Localized.CopyStatusPreparing;
                    alsoSetEllipsis = true;
                    break;
                case JobStatus.Waiting:
                    transferInfo = Job.TransferGroup.CascadingId == Guid.Empty ?
                        transferInfo = Localized.CopyStatusWaitingToStart :
                        transferInfo = Localized.CopyStatusWaitingForCascade;
                    break;
                case JobStatus.STARTED:
                    transferInfo = Localized.CopyStatusPreparing;
                    alsoSetEllipsis = true;
                    break;
                case JobStatus.Verification:
                    // During verification the text is the current file name, which is why
                    // CurrentFile changes call back into this method.
                    transferInfo = Job.CurrentFile;
                    break;
                case JobStatus.PAUSED:
                    transferInfo = Localized.CopyStatusPaused;
                    break;
                case JobStatus.CANCELING:
                    transferInfo = Localized.CopyStatusCanceling;
                    break;
                case JobStatus.CANCELED:
                    // A canceled job with a description gets it appended after " - "; a null,
                    // empty or whitespace-only description leaves just the canceled text.
                    transferInfo = string.IsNullOrWhiteSpace(Job.GetErrorDescription()) ?
                        Localized.CopyStatusCanceled :
                        Localized.CopyStatusCanceled + " - " + Job.GetErrorDescription();
                    break;
                case JobStatus.FINISHING:
                    transferInfo = Localized.CopyStatusFinishing;
                    alsoSetEllipsis = true;
                    break;
                case JobStatus.FAILED:
                    // The failure text comes from GetFailureDescription; for a reason that method
                    // does not list, the result ends in " - " followed by nothing.
                    transferInfo = Localized.CopyStatusError + " - " + GetFailureDescription(Job.FailureReason);
                    break;
                // Rolled_Back falls through and shows the same completed text as Completed.
                case JobStatus.Rolled_Back:
                case JobStatus.Completed:
                    transferInfo = Localized.CopyStatusCompleted;
                    break;
                case JobStatus.COMPLETED_WITH_WARNINGS:
                    transferInfo = Localized.CopystatusCompletedWithWarnings;
                    break;
                case JobStatus.LIMITED:
                    transferInfo = Localized.CopyStatusCompletedLimited;
                    break;
                case JobStatus.Aborted:
                    transferInfo = Localized.CopyStatusStopped;
                    break;
                default:
                    // An unlisted status is logged, and the empty string then clears TransferInfo.
                    _logger.ErrorFormat("Transfer Job Status '{0}' is not present in the translation table", Job.Status);
                    break;
            }

            // Only None, STARTED and FINISHING show the ellipsis. Every other status
            // clears it.
            EllipsisVisible = alsoSetEllipsis;
            TransferInfo = transferInfo;
        }

        /// <summary>
        /// The time left is shown while the transfer runs and its speed gives an estimate; a
        /// negative estimate means none yet.
        /// </summary>
        private void SetETA()
        {
            // The job must both be in progress and report a non-negative estimate; when either
            // fails, such as after a status change ends the transfer, the ETA text becomes empty.
            TransferETA = Job is { TransferInProgress: true } && Job.ExpectedTimeRemaining >= TimeSpan.Zero
                ? Job.ExpectedTimeRemaining.ToFormattedString()
                : string.Empty;
        }

        /// <summary>
        /// Maps a failure reason to localized text. Directory, IO, indexing, other and timeout
        /// failures insert the job's error description into a format template; the rest use fixed
        /// text. An unlisted reason returns an empty string.
        /// </summary>
        private string GetFailureDescription(TransferJobFailureReason failureReason)
        {
            string result = string.Empty;
            switch (failureReason)
            {
                case TransferJobFailureReason.DIRECTORYERROR:
                    result = string.Format(Localized.TransferFailure_DirectoryError, Job!.GetErrorDescription());
                    break;
                case TransferJobFailureReason.FILENOTFOUND:
                    result = Localized.TransferFailure_FileNotFound;
                    break;
                case TransferJobFailureReason.CHECKPOINTFAILED_HW:
                    result = Localized.TransferFailure_CheckpointFailed_HW;
                    break;
                case TransferJobFailureReason.CHECKPOINTFAILED_MHL:
                    result = Localized.TransferFailure_CheckpointFailed_MHL;
                    break;
                case TransferJobFailureReason.VERIFICATIONFAILED:
                    result = Localized.TransferFailure_VerificationFailed;
                    break;
                case TransferJobFailureReason.PERMISSIONDENIED:
                    result = Localized.TransferFailure_PermissionDenied;
                    break;
                case TransferJobFailureReason.CANCELED:
                    result = Localized.TransferFailure_Canceled;
                    break;
                case TransferJobFailureReason.DEVICENOTREADY:
                    result = Localized.TransferFailure_DeviceNotReady;
                    break;
                case TransferJobFailureReason.IOERROR:
                    result = string.Format(Localized.TransferFailure_IOError, Job!.GetErrorDescription());
                    break;
                case TransferJobFailureReason.INDEXINGERROR:
                    result = string.Format(Localized.TransferFailure_IndexingError, Job!.GetErrorDescription());
                    break;
                case TransferJobFailureReason.OTHER:
                    result = string.Format(Localized.TransferFailure_OtherError, Job!.GetErrorDescription());
                    break;
                case TransferJobFailureReason.TIMEOUT:
                    result = string.Format(Localized.TransferFailure_Timeout, Job!.GetErrorDescription());
                    break;
                case TransferJobFailureReason.WRITE_PROTECTED:
                    result = Localized.TransferFailure_WriteProtected;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Routes each job property change to the display value that depends on it; events with no
        /// sender are ignored.
        /// </summary>
        private void TransferJob_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not null)
            {
                switch (e.PropertyName)
                {
                    case nameof(ITransfer.CurrentFile):
                        SetTransferInfo();
                        break;
                    case nameof(ITransfer.ExpectedTimeRemaining):
                        SetETA();
                        break;
                    // A status change affects several derived displays, so this control raises
                    // TransferInProgress and RestartPossible under those names, then refreshes
                    // both the status text and the ETA.
                    case nameof(ITransfer.Status):
                        NotifyPropertyChanged(nameof(ITransfer.TransferInProgress));
                        NotifyPropertyChanged(nameof(ITransfer.RestartPossible));
                        SetTransferInfo();
                        SetETA();
                        break;
                    case nameof(ITransfer.TransferLogAvailable):
                        // The status text link is active only while the job reports a transfer
                        // log, which TextStatus_MouseLeftButtonDown opens.
                        TransferInfoLinkActive = Job!.TransferLogAvailable;
                        break;
                    case nameof(ITransfer.CopyProgress):
                        // Progress values are read through DataContext, so forwarding the job's
                        // property name makes bindings re-read CopyProgress or ValidationProgress
                        // on this control.
                        NotifyPropertyChanged(e.PropertyName);
                        break;
                    case nameof(ITransfer.ValidationProgress):
                        NotifyPropertyChanged(e.PropertyName);
                        break;
                    case nameof(ITransfer.FinalDestinationRoot):
                        // The same relative, backslash-trimmed path as the one set on DataContext
                        // change, recomputed when the job's final root moves.
                        this.FinalDestinationPath = Job!.DestinationNode.Storage.GetRelativePathFromRoot(Job.FinalDestinationRoot).Trim('\\');
                        break;
                    default: break;
                }
            }
        }

        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // Assumes a job is bound; the job itself carries out the cancel.
            Job!.Cancel();
        }

        private void ButtonRedoClick(object sender, RoutedEventArgs e)
        {
            // The ended transfer runs again between the same source and destination; the
            // button shows only while RestartPossible.
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.RestartTransfer(Job!.Identifier);
        }

        private void TextStatus_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With no job bound, a click does nothing.
            Job?.OpenTransferLog();
        }

        /// <summary>
        /// Dispose only detaches from the job; the DataContextChanged handler stays attached, so a
        /// later DataContext change would hook a job again.
        /// </summary>
        public void Dispose()
        {
            if (Job is not null)
            {
                Job.PropertyChanged -= TransferJob_PropertyChanged;
            }
            Job = null;
        }

        private void ButtonShowClick(object sender, RoutedEventArgs e)
        {
            // Opens the file browser at the final destination root when it exists, otherwise falls
            // back to showing the destination node itself.
            if (FileFolderHelper.FileOrFolderExists(Job!.FinalDestinationRoot))
            {
                FileFolderHelper.ShowItemsInNativeFileBrowser(new[] { Job.FinalDestinationRoot });
            }
            else
            {
                Job.DestinationNode.ShowInExplorer();
            }
        }
    }
}
