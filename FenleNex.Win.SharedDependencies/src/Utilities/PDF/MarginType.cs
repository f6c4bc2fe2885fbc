namespace FenleNex.Win.SharedDependencies.Utilities.PDF
{
    /// <summary>
    /// The page margins of a printed PDF; Default keeps the print engine's own margins.
    /// </summary>
    public enum MarginType
    {
        Default
    }
}
