using System;

namespace OffShoot
{
    /// <summary>
    /// A centre pane of the main window (disk view, transfer view) that asks to be swapped for the other one.
    /// </summary>
    public interface IViewPanel
    {
        event EventHandler SwitchPaneClicked;
    }
}
