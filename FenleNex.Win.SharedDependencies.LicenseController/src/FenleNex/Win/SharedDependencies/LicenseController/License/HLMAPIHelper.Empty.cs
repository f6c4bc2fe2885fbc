namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
    }
}
