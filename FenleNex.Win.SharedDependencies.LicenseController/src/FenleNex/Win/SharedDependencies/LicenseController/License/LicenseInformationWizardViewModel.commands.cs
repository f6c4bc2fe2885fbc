/*
 * Exposes the wizard's five commands as toolkit relay-command interfaces; other parts of the class
 * re-query them through NotifyCanExecuteChanged whenever state changes.
 */
using CommunityToolkit.Mvvm.Input;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public partial class LicenseInformationWizardViewModel
{
    public IAsyncRelayCommand Activate { get; }

    public IAsyncRelayCommand Cancel { get; }

    public IRelayCommand Quit { get; }

    public IAsyncRelayCommand Trial { get; }

    public IAsyncRelayCommand SubmitOwner { get; }
}
