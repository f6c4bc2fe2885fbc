/*
 * Runs controller operations and settles the wizard. RunOperation marks the view-model busy and
 * awaits the controller call off the dispatch thread. It then marshals back through DispatchAsync
 * to apply the result: an error, a caller-supplied success action, or a fresh Evaluate. Complete
 * records a one-time outcome and raises OutcomeSettled.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public partial class LicenseInformationWizardViewModel
{
    private void Complete(LicenseWizardOutcome outcome)
    {
        if (_disposed || Outcome.HasValue)
        {
            return;
        }

        // Outcome is set before the commands are re-queried, so every guard already sees the
        // wizard as settled.
        Outcome = outcome;
        NotifyCommands();
        OutcomeSettled?.Invoke(this, Outcome.Value);
    }

    private Task DispatchAsync(Action action)
    {
        // Continuations run asynchronously so code awaiting this task does not run inline inside
        // the dispatched callback.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatch(() =>
        {
            try
            {
                action();
                completion.SetResult(true);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }

    private async Task RunOperation(LicenseWizardOperation operation,
       Func<Task<bool>> execute,
       Action? onSuccess = null,
       string? activationKey = null)
    {
        if (!CanInteract)
        {
            return;
        }

        IsBusy = true;
        NotifyCommands();
        var succeeded = false;
        LicenseWizardError? error = null;
        try
        {
            // A false result without an exception is a failure whose details are read from the
            // controller afterwards; an exception becomes a GENERAL error carrying the activation
            // key.
            succeeded = await execute().ConfigureAwait(false);
        }
        catch (Exception)
        {
            error = new LicenseWizardError(operation, Types.LicenseError.GENERAL, null, activationKey);
        }

        await DispatchAsync(() =>
        {
            // Incremented before the disposed and settled checks, so even a discarded result
            // invalidates refreshes requested while the operation ran.
            Interlocked.Increment(ref _operationEpoch);
            try
            {
                if (_disposed || Outcome.HasValue)
                {
                    return;
                }

                if (!succeeded)
                {
                    var licenseInformation = _controller.LicenseInformation;
                    SetError(error ?? new LicenseWizardError(operation, licenseInformation.Error, licenseInformation.ErrorDescription, activationKey));
                }
                else if (onSuccess is not null)
                {
                    onSuccess();
                }
                else
                {
                    Evaluate();
                }
            }
            finally
            {
                // Busy is cleared even when the result is discarded or a handler throws, so the
                // commands do not stay disabled.
                IsBusy = false;
                if (!_disposed)
                {
                    NotifyCommands();
                }
            }
        }).ConfigureAwait(false);
    }
}
