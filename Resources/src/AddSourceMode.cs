using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// Controls how directories dragged to backup act.
    /// Independent (default): Every directory is a new independent source.
    /// Collection:         All directories in a group share some attributes (such as destination).
    /// </summary>
    public enum AddSourceMode
    {
        /// <summary>
        /// Description holds the text shown to the user. Renaming or reordering members changes
        /// their integer values.
        /// </summary>
        [Description("one Collection")]
        COLLECTION,
        [Description("independent Sources")]
        INDEPENDENT,
    }
}
