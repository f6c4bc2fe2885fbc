namespace FenleNex.Win.SharedDependencies.UpdateController.Types
{
    /// <summary>
    /// The release channel of a build; 2 is a release build (the value the ReleaseType setting fixes).
    /// The capitalised names are the same values under the names the app and the logs use.
    /// </summary>
    public enum ReleaseTypeEnum
    {
        alpha = 0,
        beta = 1,
        release = 2,
        PublicBeta = 3,

        Alpha = alpha,
        Beta = beta,
        Release = release,
        Stable = release
    }
}
