// Stand-in for the dialogs of Microsoft.WindowsAPICodePack.Shell (package not served): CommonOpenFileDialog,
// CommonSaveFileDialog, CommonFileDialogFilter and CommonFileDialogResult, with the members the app calls.
// The dialogs are WPF's own (Microsoft.Win32.OpenFolderDialog, OpenFileDialog, SaveFileDialog).
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonFileDialogFilter
    {
        private readonly List<string> _extensions;

        /// <summary>
        /// extensionList: one or more extensions separated by ',' or ';', each as "*.py", ".py" or "py".
        /// </summary>
        public CommonFileDialogFilter(string rawDisplayName, string extensionList)
        {
            DisplayName = rawDisplayName;
            _extensions = extensionList.Split(',', ';')
                .Select(extension => extension.Trim().TrimStart('*').TrimStart('.'))
                .Where(extension => extension.Length > 0)
                .ToList();
        }

        /// <summary>
        /// The name is kept exactly as given, unlike the Code Pack filter, which by default shows
        /// the extensions after the name; whether they show here is left to WPF.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// The filter in WPF's "name|*.a;*.b" form.
        /// </summary>
        internal string ToWpfFilter() => $"{DisplayName}|{string.Join(";", _extensions.Select(extension => "*." + extension))}";
    }

    public abstract class CommonFileDialog
    {
        protected CommonFileDialog()
        {
        }

        protected CommonFileDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }

        public string InitialDirectory { get; set; }

        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        public string FileName { get; protected set; }

        public CommonFileDialogResult ShowDialog() => ShowDialog(null);

        public CommonFileDialogResult ShowDialog(Window owner)
        {
            return Show(owner) == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        protected abstract bool? Show(Window owner);

        protected string WpfFilter => Filters.Count == 0 ? null : string.Join("|", Filters.Select(filter => filter.ToWpfFilter()));
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public CommonOpenFileDialog()
        {
        }

        public CommonOpenFileDialog(string name) : base(name)
        {
        }

        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        /// <summary>
        /// WPF's dialogs offer file-system items only, so this is kept as set.
        /// </summary>
        public bool AllowNonFileSystemItems { get; set; }

        public IEnumerable<string> FileNames { get; private set; } = Array.Empty<string>();

        protected override bool? Show(Window owner)
        {
            bool? picked;
            string[] names;
            if (IsFolderPicker)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Title, Multiselect = Multiselect, InitialDirectory = InitialDirectory };
                picked = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
                names = dialog.FolderNames;
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = Title, Multiselect = Multiselect, InitialDirectory = InitialDirectory };
                if (WpfFilter != null)
                    dialog.Filter = WpfFilter;
                picked = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
                names = dialog.FileNames;
            }

            FileNames = names;
            // With several items picked, FileName here is simply the first of them, whereas the
            // Code Pack's FileName throws and points to FileNames.
            FileName = names.FirstOrDefault();
            return picked;
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        public CommonSaveFileDialog()
        {
        }

        public CommonSaveFileDialog(string name) : base(name)
        {
        }

        public string DefaultFileName { get; set; }

        public string DefaultExtension { get; set; }

        protected override bool? Show(Window owner)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Title,
                InitialDirectory = InitialDirectory,
                FileName = DefaultFileName ?? string.Empty,
                DefaultExt = DefaultExtension ?? string.Empty
            };
            if (WpfFilter != null)
                dialog.Filter = WpfFilter;

            var picked = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            FileName = dialog.FileName;
            return picked;
        }
    }
}
