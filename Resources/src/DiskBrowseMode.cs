/*
 * Selects which browser is used to pick disks and folders; each Description is its display label.
 */
using System.ComponentModel;

namespace Resources.Types
{
    public enum DiskBrowseMode
    {
        [Description("Windows Explorer")]
        WINDOWS_EXPLORER,
        [Description("Folder Browser")]
        FOLDER_BROWSER,
        [Description("Ingest Browser (pro)")]
        INGEST_BROWSER
    }
}
