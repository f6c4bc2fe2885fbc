/*
 * Wraps a node's storage and chosen path as a transfer destination, and can open that destination
 * for the user. It works out a path and a short label from the node when it is built. One
 * constructor reads a Node; the other clones an existing destination onto another storage by
 * swapping root paths. The reserved byte count is not held here but read from and written to the
 * storage, so destinations sharing a storage see one value.
 */
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Storage;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IBusinessLogic.Entities.Nodes
{
    public class DestinationNode
    {
        public int Index { get; }

        public string Path { get; set; }
        
        public Guid Identifier { get; }
        
        public CustomDateTime CreationTime { get; }

        public string DisplayLabel { get; }

        public string CalculatedLabel { get; }

        public IStorage Storage { get; }

        public List<string> FailedFiles { get; set; }
        public List<Guid> CascadingNodeIds { get; set; }

        /// <summary>
        /// Limits what is checked against the destination before a transfer; null or empty checks
        /// every folder and file.
        /// </summary>
        public string SearchPattern { get; set; }

        /// <summary>
        /// The storage is required: a node without one throws ArgumentNullException before the
        /// remaining fields are copied.
        /// </summary>
        public DestinationNode(Node node, int index)
        {
            Index = index;
            Storage = node.Storage ?? throw new ArgumentNullException("Node is null");            
            CreationTime = node.LocationSet;
            Identifier = node.Identifier;            
            DisplayLabel = node.DisplayLabel;
            CascadingNodeIds = node.CascadingNodes.Select(n => n.Identifier).ToList();

            if (node.Paths?.Length > 0)
            {
                Path = node.Paths[0];
                // GetFileName returns the last path segment, so "D:\Footage\Day1" gives "Day1". A
                // path ending in a separator, such as "D:\", gives an empty string, which sends
                // the code into the fallback below.
                CalculatedLabel = System.IO.Path.GetFileName(node.Paths[0]);
            }

            // Fallback when there is no usable path: a bucket's optional sub-path comes first,
            // then a cloud drive's root, else the storage name. The label then comes from the
            // node's standard label.
            if (node.Paths == null || node.Paths.Length == 0 || CalculatedLabel == string.Empty)
            {
                if (node.Storage is Bucket bucket && !string.IsNullOrEmpty(bucket.OptionalPath))
                {
                    Path = bucket.OptionalPath;
                }
                else if (node.Storage is CloudDrive cloudDrive)
                {
                    Path = cloudDrive.RootPath;
                }
                else
                {
                    Path = node.Storage.Name;
                }

                CalculatedLabel = node.StandardLabel;
            }
        }
        
        /// <summary>
        /// Copies the identity and label fields and resets Index to 0. It rebases Path by replacing
        /// every occurrence of the old storage's root in the path with the new storage's root.
        /// </summary>
        public DestinationNode(DestinationNode originalDestination, IStorage storage)
        {
            Index = 0;
            Storage = storage;
            CreationTime = originalDestination.CreationTime;
            Identifier = originalDestination.Identifier;
            DisplayLabel = originalDestination.DisplayLabel;
            CalculatedLabel = originalDestination.CalculatedLabel;
            Path = originalDestination.Path.Replace(originalDestination.Storage.RootPath, storage.RootPath);
        }

        public long ReservedNumberOfBytesOnTheStorage { get => Storage.ReservedNumberOfBytes; set => Storage.ReservedNumberOfBytes = value; }
                
        /// <summary>
        /// Drives open the native file browser at the path when it exists, otherwise Explorer at
        /// the storage name. Buckets open the storage browser dialog with only this bucket and no
        /// selection. Any other storage type does nothing.
        /// </summary>
        public void ShowInExplorer()
        {
            if (Storage is IBusinessLogic.Entities.Storage.Drive)
            {
                if (FileFolderHelper.FileOrFolderExists(Path))
                {
                    FileFolderHelper.ShowItemsInNativeFileBrowser(new string[] { Path });
                }
                else
                {
                    ProcessHelper.StartProcess("Explorer.exe", Storage.Name);
                }                
            }
            else if (Storage is IBusinessLogic.Entities.Storage.Bucket)
            {
                StorageBrowserDialog.ShowDialog([(Storage as Bucket)], ViewMode.NoSelection, Storage.Name, IconHelper.GetIconForFile(Environment.ProcessPath), null);             
            }
        }
    }
}
