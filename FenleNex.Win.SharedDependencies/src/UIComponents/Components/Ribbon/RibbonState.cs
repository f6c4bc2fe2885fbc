namespace FenleNex.Win.SharedDependencies.UIComponents.Components.Ribbon
{
    /// <summary>
    /// What the ribbon shows, and so what a click on it does. None hides it.
    /// </summary>
    public enum RibbonState
    {
        None,
        UserInTrial,
        UserNotLicensed,
        OutOfDate,
        NewReleaseAvailable,
        BetaVersion
    }
}
