using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using System.ComponentModel;
using System.Windows;

namespace FenleNex.Win.SharedDependencies.LicenseController.Interfaces;

internal interface ITurboBase
{
    /// Current License Activation Mode
    LicenseActivationMode LicenseActivationMode { get; }

    /// License changed event
    event EventHandler LicenseChangedEvent;

    /// License information changed
    event PropertyChangedEventHandler LicenseInformationChanged;

    /// <summary>
    /// Raises LicenseInformationChanged when its values change.
    /// </summary>
    LicenseInformation LicenseInformation { get; }

    VersionInformation AllowedVersion { get; }

    /// <summary>
    /// Must run before the other members are used. The delegate maps a version, a date and strings
    /// to the allowed version; zero days and null server or location leave the defaults to the
    /// implementation.
    /// </summary>
    void Initialize
    (
        LicenseActivationMode licenseType,
        string limeLMGUID,
        string appName,
        Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> getAllowedVersionInformation,
        bool remoteHLMFloatingEnabled = false,
        int daysBetweenChecks = 0,
        int graceDaysOnInetErr = 0,
        ISettingsProvider settingsProvider = null,
        string apiServer = null,
        string licenseFileLocation = null,
        bool assertUnitTestLogging = false
    );

    /// license check static/floating/hlm based on license activation method
    Task CheckLicense();

    // function that can be called to display errors for a license
    Func<DependencyObject, string, bool> ShowLicenseError { get; set; }

    // function that should be called at the end of the application lifecycle (e.g. Application_Exit) and clean things up
    Task Finalize();
}
