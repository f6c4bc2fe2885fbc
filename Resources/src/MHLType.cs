using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// Selects which MHL format is written.
    /// </summary>
    public enum MHLType
    {
        [Description("legacy MHLs")]
        LEGACY_MHL,
        [Description("ASC MHLs")]
        ASC_MHL,
        [Description("MHL seeds")]
        MHLSeed,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        None
    }
}
