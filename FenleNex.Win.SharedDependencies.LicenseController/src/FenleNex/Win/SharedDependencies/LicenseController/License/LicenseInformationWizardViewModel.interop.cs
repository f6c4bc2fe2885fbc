/*
 * Maps the controller's current license information onto a wizard step or a settled outcome, and
 * keeps that mapping current as license-change events arrive. Change events go through Refresh,
 * which coalesces them into one dispatched Evaluate and drops it when an operation's result has
 * been applied since the request. Dispose detaches from the controller and re-queries the commands
 * so bound controls disable.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public partial class LicenseInformationWizardViewModel
{
    private void Evaluate()
    {
        if (_disposed || Outcome.HasValue)
        {
            return;
        }

        var info = _controller.LicenseInformation;
        LicenseState = info.LicenseState;
        PaidUpdatesState = info.PaidUpdatesState;

        // An expired license is checked before IsTrialOrLicensed, and the commands are re-queried
        // even when the step was already Expired.
        if (LicenseState == Types.LicenseState.LICENSEEXPIRED)
        {
            _currentStep = LicenseInformationStep.Expired;
            NotifyCommands();
            return;
        }

        if (!info.IsTrialOrLicensed)
        {
            SetStep(LicenseInformationStep.TrialOrActivate);
            return;
        }

        // A running or extended trial needs no further steps and settles the wizard as succeeded.
        if (LicenseState is Types.LicenseState.TRIAL
            or Types.LicenseState.TRIALEXTENDED)
        {
            Complete(LicenseWizardOutcome.Succeeded);
            return;
        }

        // Any other state reaching this point leaves the current step unchanged.
        if (LicenseState != Types.LicenseState.LICENSED)
        {
            return;
        }

        // The checks run in priority order: an invalid paid-updates state wins over
        // incompatibility, which wins over a required upgrade, which wins over missing owner
        // details.
        if (PaidUpdatesState == Types.PaidUpdatesState.INVALID)
        {
            _currentStep = LicenseInformationStep.InvalidOrOutdated;
        }
        else if (PaidUpdatesState == Types.PaidUpdatesState.INCOMPATIBLE)
        {
            _currentStep = LicenseInformationStep.ExtendOrRollback;
        }
        else if (_policy.RequiresUpgrade(info))
        {
            _currentStep = LicenseInformationStep.UpgradeLicense;
        }
        else if (_policy.OwnerInformationRequired && string.IsNullOrEmpty(info.Email))
        {
            // Copies the known owner fields into the inputs so the form starts prefilled; each
            // setter re-queries SubmitOwner.
            FirstName = info.FirstName;
            LastName = info.LastName;
            Email = info.Email;
            _currentStep = LicenseInformationStep.AnonymousLicense;
        }
        else
        {
            Complete(LicenseWizardOutcome.Succeeded);
            return;
        }

        NotifyCommands();
    }

    public void NotifyCommands()
    {
        Activate.NotifyCanExecuteChanged();
        Cancel.NotifyCanExecuteChanged();
        Trial.NotifyCanExecuteChanged();
        SubmitOwner.NotifyCanExecuteChanged();
        Quit.NotifyCanExecuteChanged();
    }

    public void Refresh()
    {
        if (!_initialized || _disposed)
        {
            return;
        }
        // Records the epoch seen at request time. Example: a refresh is requested at epoch 3, then
        // an operation applies its result and raises the epoch to 4; the queued callback sees 3
        // against 4 and skips, because that result handling has already run.
        Interlocked.Exchange(ref _requestedRefreshEpoch, Interlocked.Read(ref _operationEpoch));
        if (Interlocked.Exchange(ref _refreshScheduled, 1) != 0)
        {
            return; // already queued; do not spin on this thread
        }
        _dispatch(() =>
        {
            // The flag is cleared first so that a change arriving during this callback queues a
            // fresh one.
            Interlocked.Exchange(ref _refreshScheduled, 0);
            if (!_initialized || _disposed || Outcome.HasValue || IsBusy)
            {
                return;
            }

            // An operation that settled after this refresh was requested has already re-evaluated.
            if (Interlocked.Read(ref _requestedRefreshEpoch) != Interlocked.Read(ref _operationEpoch))
            {
                return;
            }

            Evaluate();
        });
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        Refresh();
    }

    private void SetStep(LicenseInformationStep step)
    {
        if (_currentStep != step)
        {
            _currentStep = step;
            NotifyCommands();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Only an initialized instance subscribed to the event, so only it unsubscribes.
        if (_initialized)
        {
            _controller.LicenseChangedEvent -= this.OnLicenseChanged;
            NotifyCommands();
        }
    }
}
