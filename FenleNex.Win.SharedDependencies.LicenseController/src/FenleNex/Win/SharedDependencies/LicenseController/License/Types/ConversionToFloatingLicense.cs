/*
 * Lists outcomes of checking whether an activation can become floating.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    public enum ConversionToFloatingLicense
    {
        ALLOWED = 0,
        NOTALLOWED = 1,
        ERROR = 2
    }
}
