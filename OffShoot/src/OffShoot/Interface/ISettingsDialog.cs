namespace OffShoot.Interface
{
    /// <summary>
    /// The settings dialog as the main window holds it (one instance at a time).
    /// </summary>
    public interface ISettingsDialog
    {
    }
}
