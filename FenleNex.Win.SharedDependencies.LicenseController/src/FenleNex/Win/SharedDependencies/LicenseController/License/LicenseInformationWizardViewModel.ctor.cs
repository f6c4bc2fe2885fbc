using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public partial class LicenseInformationWizardViewModel
{
    /// <summary>
    /// The wizard is idle until <see cref="Initialize"/>; <paramref name="dispatch"/> runs an action on the UI thread.
    /// </summary>
    public LicenseInformationWizardViewModel(ILicenseWizardController controller, LicenseWizardPolicy policy, Action<Action> dispatch)
    {
        _controller = controller;
        _policy = policy;
        _dispatch = dispatch;

        Activate = new AsyncRelayCommand(HandleActivateCommand, CanActivate);
        Cancel = new AsyncRelayCommand(HandleCancelCommand, CanCancel);
        Quit = new RelayCommand(HandleQuitCommand, CanQuit);
        Trial = new AsyncRelayCommand(HandleTrialCommand, CanTrial);
        SubmitOwner = new AsyncRelayCommand(HandleSubmitOwnerCommand, CanSubmitOwner);
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void SetError(LicenseWizardError? error)
    {
        Error = error;
        OnPropertyChanged(nameof(Error));
    }

    /// <summary>
    /// After the owner step deactivated the licence, the wizard starts again from the licence state.
    /// </summary>
    private void OnLicenseDeactivated()
    {
        SetError(null);
        Evaluate();
    }
}
