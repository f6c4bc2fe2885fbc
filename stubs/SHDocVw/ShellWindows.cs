// Stand-in for the SHDocVw interop assembly (COM "Microsoft Internet Controls", no package): ShellWindows and
// InternetExplorer with the members CommandAutomationProvider calls (FullName, Document), and the base interface
// Shell32.IShellFolderViewDual that CommandAutomation's IShellFolderViewDual2 declaration derives from. On Windows the open shell
// windows come from the Shell.Application COM object through late binding; elsewhere there are none.
using System.Collections;
using System.Runtime.InteropServices;

namespace SHDocVw
{
    public class ShellWindows : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            if (!OperatingSystem.IsWindows())
                yield break;

            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true));
            foreach (var window in shell.Windows())
                yield return new InternetExplorer(window);
        }
    }

    public class InternetExplorer
    {
        private readonly dynamic _window;

        internal InternetExplorer(object window)
        {
            _window = window;
        }

        /// <summary>
        /// The path of the window's program (explorer.exe for a folder window).
        /// </summary>
        public string FullName => _window.FullName;

        /// <summary>
        /// The window's view; for a folder window it is the shell folder view (IShellFolderViewDual2).
        /// </summary>
        public object Document => _window.Document;
    }
}

namespace Shell32
{
    [ComImport()]
    [Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
    [TypeLibType(4160)]
    public interface IShellFolderViewDual
    {
    }
}
