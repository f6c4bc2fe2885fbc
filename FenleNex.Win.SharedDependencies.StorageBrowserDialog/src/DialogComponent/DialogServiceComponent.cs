using System.Windows;

namespace DialogComponent
{
    /// <summary>
    /// Joins a dialog window and its view model: the view model closes the window through Dialog
    /// and leaves its answer in DialogCallbackResult for the code that opened the window.
    /// </summary>
    public class DialogServiceComponent
    {
        /// <summary>
        /// The open dialog window; setting its DialogResult closes it.
        /// </summary>
        public Window Dialog { get; set; }

        /// <summary>
        /// The value the dialog hands back, null until the view model sets it.
        /// </summary>
        public object DialogCallbackResult { get; set; }
    }
}
