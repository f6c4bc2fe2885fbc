/*
 * Holds one shared, read-only static string for the license controller code.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController;

internal class Constants
{
    public static readonly string AUTHENTICATION_SALT = String.Empty;
}
