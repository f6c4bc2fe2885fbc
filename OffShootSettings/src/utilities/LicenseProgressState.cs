namespace OffShootSettings.utilities
{
    /// <summary>
    /// How far the licence activation has got; stored by the License setting as its int value.
    /// Only the default state is named here: nothing in the repo names another one.
    /// </summary>
    public enum LicenseProgressState
    {
        None = 0
    }
}
