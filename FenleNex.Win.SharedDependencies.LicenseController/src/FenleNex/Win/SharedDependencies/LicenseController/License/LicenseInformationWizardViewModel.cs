/*
 * Holds the state behind a license wizard: the current step, the inputs for owner details, license
 * key and trial e-mail, the last license and paid-updates states read from the controller, and the
 * busy, error and settled flags. Each input setter raises PropertyChanged and then re-queries the
 * command whose guard reads that input. The private Can* predicates gate the commands, all but
 * Quit through CanInteract. CanInteract stays false until Initialize runs and becomes false again
 * after disposal, after settlement or while an operation is busy. Initialize must be called before
 * any command can run; it subscribes to license changes and performs the first evaluation.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

/// <summary>
/// View-model for the license wizard.
/// </summary>
public sealed partial class LicenseInformationWizardViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ILicenseWizardController _controller;
    private readonly LicenseWizardPolicy _policy;
    /// <summary>
    /// Runs a callback on the thread that owns the view-model's state; Refresh and RunOperation
    /// route their re-evaluation and result handling through it.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private volatile bool _initialized;
    private volatile bool _disposed;
    /// <summary>
    /// Set to 1 while a refresh callback is queued and 0 otherwise, so a burst of license-change
    /// events queues at most one callback.
    /// </summary>
    private int _refreshScheduled;
    /// <summary>
    /// Incremented each time an operation's result is applied on the dispatch thread; Refresh
    /// compares it with _requestedRefreshEpoch to drop refreshes made stale by that result.
    /// </summary>
    private long _operationEpoch;
    private long _requestedRefreshEpoch;
    private LicenseInformationStep _currentStep;
    private string? _firstName;
    private string? _lastName;
    private string? _email;
    private string? _licenseKey;
    private string? _trialEmail;

    /// <summary>Starts listening for license changes and evaluates the current license state.</summary>
    public void Initialize()
    {
        // Guarded so repeated calls do not subscribe the handler twice, and a disposed instance is
        // never subscribed.
        if (_initialized || _disposed)
        {
            return;
        }
        _initialized = true;
        _controller.LicenseChangedEvent += this.OnLicenseChanged;
        Evaluate();
    }

    /// <summary>
    /// Raised once the wizard settles, on the thread Complete is called from.
    /// </summary>
    public event EventHandler<LicenseWizardOutcome>? OutcomeSettled;

    /// <summary>Settlement token; non-null once the wizard has settled via Complete.</summary>
    public LicenseWizardOutcome? Outcome { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicenseInformationStep CurrentStep => _currentStep;

    public bool IsBusy { get; private set; }

    public string? FirstName
    {
        get => _firstName;
        set
        {
            if (_firstName == value)
            {
                return;
            }
            _firstName = value;
            OnPropertyChanged(nameof(FirstName));
            // The null-conditional call lets the setter run while SubmitOwner is still unassigned.
            SubmitOwner?.NotifyCanExecuteChanged();
        }
    }

    public string? LastName
    {
        get => _lastName;
        set
        {
            if (_lastName == value)
            {
                return;
            }
            _lastName = value;
            OnPropertyChanged(nameof(LastName));
            SubmitOwner?.NotifyCanExecuteChanged();
        }
    }

    public string? Email
    {
        get => _email;
        set
        {
            if (_email == value)
            {
                return;
            }
            _email = value;
            OnPropertyChanged(nameof(Email));
            SubmitOwner?.NotifyCanExecuteChanged();
        }
    }

    public string? LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (_licenseKey == value)
            {
                return;
            }
            _licenseKey = value;
            OnPropertyChanged(nameof(LicenseKey));
            Activate.NotifyCanExecuteChanged();
        }
    }

    public LicenseWizardError? Error { get; private set; }

    public bool CanInteract => _initialized && !_disposed && !Outcome.HasValue && !IsBusy;

    /// <summary>
    /// On TrialOrActivate or Expired the command is enabled without a key, because the first press
    /// only moves to ActivateLicense; on that step a non-blank key is required.
    /// </summary>
    private bool CanActivate() => CanInteract
        && (CurrentStep is LicenseInformationStep.TrialOrActivate or LicenseInformationStep.Expired
            || CurrentStep == LicenseInformationStep.ActivateLicense && !string.IsNullOrWhiteSpace(LicenseKey));

    private bool CanCancel() => CanInteract
        && CurrentStep is LicenseInformationStep.ActivateLicense or LicenseInformationStep.RequestTrial or LicenseInformationStep.AnonymousLicense;

    /// <summary>
    /// Builds on CanStartTrial, so the policy and trial-expiry limits apply on both steps; only the
    /// RequestTrial step also needs a valid TrialEmail.
    /// </summary>
    private bool CanTrial() => CanStartTrial
        && (CurrentStep == LicenseInformationStep.TrialOrActivate
            || CurrentStep == LicenseInformationStep.RequestTrial && ValidEmail(TrialEmail));

    private bool CanSubmitOwner() => CanInteract
        && CurrentStep == LicenseInformationStep.AnonymousLicense
        && !string.IsNullOrWhiteSpace(FirstName)
        && !string.IsNullOrWhiteSpace(LastName)
        && ValidEmail(Email);

    /// <summary>
    /// Unlike the other predicates this ignores IsBusy, so the wizard can still be quit while an
    /// operation is in flight.
    /// </summary>
    private bool CanQuit() => _initialized && !_disposed && !Outcome.HasValue;

    public bool TrialExpired => LicenseState == Types.LicenseState.TRIALEXPIRED;

    public bool IsLicenseNotDeactivated => LicenseState != Types.LicenseState.DEACTIVATED;

    public string? TrialEmail
    {
        get => _trialEmail;
        set
        {
            if (_trialEmail == value)
            {
                return;
            }
            _trialEmail = value;
            OnPropertyChanged(nameof(TrialEmail));
            Trial.NotifyCanExecuteChanged();
        }
    }

    public Version? LatestVersion { get; private set; }

    public string? LatestChangeLog { get; private set; }

    public Types.LicenseState LicenseState { get; private set; }

    public Types.PaidUpdatesState PaidUpdatesState { get; private set; }

    /// <summary>
    /// False once the controller reports TRIALEXPIRED, even when the policy still offers trials.
    /// </summary>
    public bool CanStartTrial => CanInteract && _policy.TrialsAvailable && !TrialExpired;
}
