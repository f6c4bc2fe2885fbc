/*
 * Decides where a dialog opens: centred on an owner window when one can be attached, otherwise
 * centred on the screen.
 */
using System.Windows;

namespace OffShoot.Dialogs
{
    public static class DialogHelper
    {
        public static void SetStartupLocation(Window dialog, Window owner)
        {
            // A null owner falls back to the main window, unless the dialog is itself the main
            // window; if assigning Owner throws InvalidOperationException, the dialog is centred
            // on the screen instead.
            owner = owner ?? (Application.Current?.MainWindow != dialog ? Application.Current?.MainWindow : null);
            if (owner == null || owner == dialog)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            try
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            catch (InvalidOperationException)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
    }
}
