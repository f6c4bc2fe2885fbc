/*
 * Represents a folder that is being created and not yet named. It is built already highlighted,
 * with its directory marked fully selected. Renaming updates the name and rebuilds the full path
 * from the parent directory, then tells the parent node its child selection changed. Remove raises
 * RemoveNewFolder, which the parent folder node answers by stripping every placeholder from its
 * subtree.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Utils;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels
{
    public class StorageBrowserNewFolderViewModel : StorageBrowserFolderViewModel
    {
        private BitmapImage diskImage;
        private IIndexDirectory _newFolder;
        public event EventHandler RemoveNewFolder;

        /// <summary>
        /// Set true on construction and not changed by any code here.
        /// </summary>
        public bool Pristine { get; set; }
        /// <summary>
        /// The selection state is set on the directory after the base constructor has already
        /// synced the checkbox from its earlier state.
        /// </summary>
        public StorageBrowserNewFolderViewModel(IIndexDirectory newFolder, TreeViewItemViewModel parentRoot, ViewMode viewMode, ViewOptions viewOptions) : base(newFolder, parentRoot, viewMode, viewOptions)
        {
            this._newFolder = newFolder;
            this._newFolder.SelectionState = SelectionState.TRUE;
            this.IsSelected = true;
            Pristine = true;
        }
        /// <summary>
        /// Hides the base property with new, so the setter is reachable only through this type. The
        /// path is the parent's FullPath, the separator and the name: parent C:\Data and name
        /// Reports give C:\Data\Reports. This requires the index parent to be an
        /// IndexDirectoryBase.
        /// </summary>
        public new string FolderName
        {
            get
            {
                return _newFolder.Name;
            }
            set
            {
                _newFolder.Name = value;
                IndexDirectoryBase parent = _newFolder.Parent as IndexDirectoryBase;
                _newFolder.FullPath = parent.FullPath + System.IO.Path.DirectorySeparatorChar + value;
                OnPropertyChanged("FolderName");
                Parent.ChildSelectionChanged();
            }
        }
        public new Visibility CheckboxVisibility
        {
            get
            {
                return base.FolderCheckboxVisibility;
            }
        }
        public new BitmapImage Image
        {
            get
            {
                return diskImage == null ? IconLoader.GetDefaultFolder() : diskImage;
            }
            set
            {
                diskImage = value;
            }
        }
        /// <summary>
        /// Does nothing if no handler is attached; the parent attaches one when it creates or loads
        /// this placeholder.
        /// </summary>
        public void Remove()
        {
            this.RemoveNewFolder?.Invoke(this, new EventArgs());
        }
    }
}
