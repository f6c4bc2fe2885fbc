/*
 * Implements the command handlers. Each handler rechecks its Can* guard, then either moves between
 * steps locally or hands a controller call to RunOperation.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public partial class LicenseInformationWizardViewModel
{
    private async Task HandleActivateCommand()
    {
        if (!CanActivate())
        {
            return;
        }

        if (CurrentStep != LicenseInformationStep.ActivateLicense)
        {
            SetStep(LicenseInformationStep.ActivateLicense);
            return;
        }

        var key = LicenseKey;
        // The key is read once, so the value sent to the controller is the same one recorded in
        // any resulting error.
        await RunOperation(LicenseWizardOperation.Activation, () => _controller.ActivateLicense(key), null, key);
    }

    private async Task HandleTrialCommand()
    {
        if (!CanTrial())
        {
            return;
        }

        // The first press from TrialOrActivate only opens the RequestTrial step; the trial request
        // itself is made from there.
        if (CurrentStep == LicenseInformationStep.TrialOrActivate)
        {
            SetStep(LicenseInformationStep.RequestTrial);
            return;
        }

        await RunOperation(LicenseWizardOperation.Trial, () => _controller.ActivateTrial(TrialEmail), null, null);
    }

    private async Task HandleSubmitOwnerCommand()
    {
        if (!CanSubmitOwner())
        {
            return;
        }

        await RunOperation(LicenseWizardOperation.OwnerUpdate, () => _controller.UpdateLicenseInformation(Email, FirstName, LastName), null, null);
    }

    private async Task HandleCancelCommand()
    {
        if (!CanCancel())
        {
            return;
        }

        if (this.CurrentStep == LicenseInformationStep.AnonymousLicense)
        {
            // Cancelling the owner form deactivates the license, and success is handled by
            // OnLicenseDeactivated instead of a re-evaluation.
            await RunOperation(LicenseWizardOperation.Deactivation, _controller.DeactivateLicense, OnLicenseDeactivated, null);
            return;
        }

        // Cancelling from any other step stays local: the error is cleared and the wizard returns
        // to Expired or TrialOrActivate, depending on the controller's current state.
        SetError(null);
        this.SetStep(_controller.LicenseInformation.LicenseState == Types.LicenseState.LICENSEEXPIRED
            ? LicenseInformationStep.Expired
            : LicenseInformationStep.TrialOrActivate);
    }

    private void HandleQuitCommand()
    {
        Complete(LicenseWizardOutcome.Cancelled);
    }
}
