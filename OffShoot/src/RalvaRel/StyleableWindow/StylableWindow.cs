/*
 * Commands for custom window chrome buttons, each taking the target Window as the command
 * parameter: close, maximize/restore toggle and minimize. Each CanExecute returns true, none of
 * these classes raises CanExecuteChanged, and a parameter that is not a Window does nothing. The
 * maximize command mostly resizes the window by hand against the primary screen size rather than
 * using the Maximized state.
 */
using System;
using System.Windows;
using System.Windows.Input;


namespace RalvaRel.StyleableWindow
{
    ////////////////////////////////////////////////////
    /// Window Commands
    ////////////////////////////////////////////////////

    public class WindowCloseCommand : ICommand
    {
        #region ICommand Members

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Window window = parameter as Window;
            if (window != null)
                window.Close();
        }
        #endregion
    }
    public class WindowMaximizeCommand : ICommand
    {
        #region ICommand Members

        /// <summary>
        /// Subtracted from the primary screen's maximized size when zooming; an exact height match
        /// with that size is also how a zoomed window is recognised for restoring.
        /// </summary>
        const int MAXIMIZE_CORRECTION = 16;
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// A truly Maximized window returns to Normal. A zoomed window restores to 1200 wide,
        /// centred. A window outside the primary screen bounds gets the real Maximized state, and
        /// any other window is zoomed to the primary screen.
        /// </summary>
        public void Execute(object parameter)
        {
            Window window = parameter as Window;
            if (window != null)
            {
                if (window.WindowState == WindowState.Maximized)
                {
                    window.WindowState = WindowState.Normal;
                }
                else
                {
                    // Simple Zoom of window to avoid the Screen.WorkingArea issue when there is Application Bar on mobile device 
                    if (window.Height == SystemParameters.MaximizedPrimaryScreenHeight - MAXIMIZE_CORRECTION)
                    {
                        // Small screens get height PrimaryScreenHeight - 100, with the top offset
                        // divided by 2.8 instead of 2, which puts the window above centre.
                        if (SystemParameters.PrimaryScreenHeight < 800)
                        {
                            window.Height = SystemParameters.PrimaryScreenHeight - 100;
                            window.Width = 1200;
                            window.Left = (SystemParameters.MaximizedPrimaryScreenWidth - window.Width) / 2;
                            window.Top = (SystemParameters.MaximizedPrimaryScreenHeight - window.Height) / 2.8;
                        }
                        else
                        {
                            window.Height = 800;
                            window.Width = 1200;
                            // Centring example: with a maximized height of 1040 and width of 1920,
                            // Top = (1040 - 800) / 2 = 120 and Left = (1920 - 1200) / 2 = 360.
                            window.Top = (SystemParameters.MaximizedPrimaryScreenHeight - window.Height) / 2;
                            window.Left = (SystemParameters.MaximizedPrimaryScreenWidth - window.Width) / 2;
                        }
                        
                    }

                    else if ((window.Left < 0 || window.Left > SystemParameters.MaximizedPrimaryScreenWidth) || window.Top < 0 ||
                             (window.Top > SystemParameters.MaximizedPrimaryScreenHeight))
                    {
                        // Off the primary screen, for example on a second monitor, the system
                        // Maximized state is used so the window fills its current screen.
                        window.WindowState = WindowState.Maximized;
                    }
                    else
                    {
                        // Zoom: fill the primary screen's maximized area less 16 in each
                        // dimension, anchored at the top-left corner.
                        window.Height = SystemParameters.MaximizedPrimaryScreenHeight - MAXIMIZE_CORRECTION;
                        window.Width = SystemParameters.MaximizedPrimaryScreenWidth - MAXIMIZE_CORRECTION;
                        window.Top = 0;
                        window.Left = 0;
                    }
                }
            }
        }
        #endregion
    }
    public class WindowMinimizeCommand : ICommand
    {
        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            Window window = parameter as Window;
            if (window != null)
                window.WindowState = WindowState.Minimized;
        }
        #endregion
    }
}
