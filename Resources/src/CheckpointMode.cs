using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// Description holds the user-facing label.
    /// </summary>
    public enum CheckpointMode
    {
        [Description("Source")]
        BACKUP,
        [Description("Source & Destination")]
        ARCHIVE,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        Checksum,
        Medium
    }
}
