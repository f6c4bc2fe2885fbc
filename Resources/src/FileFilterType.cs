using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// Whether matching files are skipped or are the only ones copied.
    /// </summary>
    public enum FileFilterType
    {
        [Description("Do not copy files")]
        EXCLUDE,
        [Description("Copy only files")]
        INCLUDE,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        NoFileFilter
    }
}
