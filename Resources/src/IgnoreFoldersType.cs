/*
 * Which source folders are ignored: none, empty ones, or all of them, which flattens the tree.
 */
using System.ComponentModel;

namespace Resources.Types
{
    public enum IgnoreFoldersType
    {
        [Description("Off")]
        OFF,
        [Description("When empty")]
        IGNORE_EMPTY,
        [Description("All (Flatten folders)")]
        FLATTEN
    }
}
