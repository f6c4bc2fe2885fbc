/*
 * Keeps the engine's storage and node lists in step with each other and with cascading links
 * between destination nodes. Bucket changes update or drop entries in ConnectedStorage, and a
 * dropped bucket's nodes are purged from Unused, Sources, Destinations and TransferReviews.
 * SetCascadingFrom attaches a node under a parent, then SortCascadingList reorders Destinations so
 * that each parent is followed by its block of children, using findKeepCascadingEndIndex to find
 * where a nested block ends. Cascading permission flags are recomputed after every structural
 * change, and ResetCascadingNodes undoes the links of a removed node.
 */
using EventLogging;
using HedgeEnabled;
using IBusinessLogic;
using IBusinessLogic.Alert;
using IBusinessLogic.Engine;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Review;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using Newtonsoft.Json;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Net.NetworkInformation;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using System.Windows.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Controls;
using FenleNex.Win.SharedDependencies.Utilities.Browser;

namespace BusinessLogic.Engine
{
    public partial class LANRINIAEngineProvider : ISFIEngine, INotifyPropertyChanged
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static LANRINIAEngineProvider _lanriNiaEngineProvider = null;

        /// <summary>
        /// Copies the settings of a LocalS3Bucket onto the Bucket in ConnectedStorage whose
        /// Identifier equals its Id. If nothing matches, or the match is not a Bucket, nothing
        /// changes, so this never adds a new bucket.
        /// </summary>
        private void UpdateBucket(LocalS3Bucket bucketToUpdate)
        {
            if (ConnectedStorage.FirstOrDefault(storage => storage.Identifier == bucketToUpdate.Id) is Bucket existingBucket)
            {
                existingBucket.UpdateBucket(bucketToUpdate.Address, bucketToUpdate.Location, bucketToUpdate.UsePathStyle, bucketToUpdate.OptionalPath, bucketToUpdate.Label, bucketToUpdate.AccessKey, bucketToUpdate.Secret, bucketToUpdate.Region);
            }
        }

        /// <summary>
        /// Drops every Bucket in ConnectedStorage whose Identifier is not among the given Ids. A
        /// null or empty list therefore removes all Bucket entries, and storage of other types is
        /// left alone.
        /// </summary>
        private void RemoveBuckets(List<LocalS3Bucket> localS3Buckets = null)
        {
            localS3Buckets = localS3Buckets ?? new List<LocalS3Bucket>();

            // The query is materialised with ToList because the loop removes items from
            // ConnectedStorage, and enumerating the live query while doing so would fail.
            var bucketsToRemove = ConnectedStorage.Where(storage => storage is Bucket && !localS3Buckets.Any(bucket => bucket.Id == storage.Identifier)).ToList();

            if (bucketsToRemove != null)
            {
                foreach (var storage in bucketsToRemove)
                {
                    var bucketToRemove = (Bucket)storage;
                    ConnectedStorage.Remove(bucketToRemove);

                    // Nodes that point at the removed bucket are purged from all four lists so
                    // that no node keeps referring to storage that is no longer connected.
                    Unused.RemoveWhere(node => node.Storage.Identifier == bucketToRemove.Identifier);
                    Sources.RemoveWhere(node => node.Storage.Identifier == bucketToRemove.Identifier);
                    Destinations.RemoveWhere(node => node.Storage.Identifier == bucketToRemove.Identifier);
                    TransferReviews.RemoveWhere(node => node.Storage.Identifier == bucketToRemove.Identifier);
                }
            }
        }

        /// <summary>
        /// The old detector's handlers are unhooked before it is disposed, so it cannot raise
        /// events into this engine. Repeated calls then leave only one subscription on the new
        /// detector.
        /// </summary>
        private void StartDriveDetectorThread()
        {
            if (_driveDetectorThread != null)
            {
                _driveDetectorThread.DriveAdded -= _driveDetectorThread_DriveAdded;
                _driveDetectorThread.DriveRemoved -= _driveDetectorThread_DriveRemoved;
                _driveDetectorThread.DriveChanged -= _driveDetectorThread_DriveChanged;
                _driveDetectorThread?.Dispose();
            }

            _driveDetectorThread = new DriveDetectorThread();
            _driveDetectorThread.DriveAdded += _driveDetectorThread_DriveAdded;
            _driveDetectorThread.DriveRemoved += _driveDetectorThread_DriveRemoved;
            _driveDetectorThread.DriveChanged += _driveDetectorThread_DriveChanged;
        }

        /// <summary>
        /// The Pro gate counts existing links: once any destination already has a cascading parent
        /// and the Pro option is off, any further link is refused with an alert and nothing else
        /// changes.
        /// </summary>
        public void SetCascadingFrom(Node CascadeFrom, Node selectedNode)
        {
            // Is Pro required
            var cascadingNodes = Destinations.Where(n => n.ParentCascadingNode != null).ToList();
            var isCascadingNodesPresent = cascadingNodes.Count > 0;
            if (isCascadingNodesPresent && OffShootSettings.SettingProvider.Instance.AllowProOption == false)
            {
                // Two of the dialog's buttons open pages in the default browser, and the upgrade
                // page is built from the license's product key.
                var linkToPro = new Action(() =>
                {
                    BrowserHelper.OpenInDefaultBrowser(@"https://vendor.example/app/offshoot/pro");
                });

                var userShop = new Action(() =>
                {
                    BrowserHelper.OpenInDefaultBrowser(@"https://store.vendor.example/products/app/licenses/" + LicenseController.Instance.LicenseInformation.ProductKey);
                });

                var alertDialogButtons = new[]
                {
                    new Tuple<string, bool, Action, bool>(Localization.Localized.AlertOk, true, null, true),
                    new Tuple<string, bool, Action, bool>(Localization.Localized.AlertLearnMore, false, linkToPro, false),
                    new Tuple<string, bool, Action, bool>(Localization.Localized.AlertUpgradePro, true, userShop, false)
                };
                LANRINIAAlertProvider.Instance.ShowAlertDialog(this, Localization.Localized.AlertProTitle, Localization.Localized.AlertCascadingProInfo, alertDialogButtons);

                return;
            }

            // Nothing happens when the parent does not allow cascading. Otherwise the node leaves
            // Unused and Sources, and if it sits in transfer review it also loses its workflow and
            // leaves that list.
            if (CascadeFrom.CascadingFromAllowed == true)
            {
                Unused.Remove(selectedNode);
                Sources.Remove(selectedNode);

                if (selectedNode.Location == NodeLocation.TransferReview)
                {
                    selectedNode.WorkFlow = null;
                    RemoveNodeFromTransferReviews(selectedNode);
                }
                // The child must be added to CascadingNodes before SortCascadingList runs, because
                // that method reads this list's last two entries.
                CascadeFrom.CascadingNodes.Add(selectedNode);
                selectedNode.ParentCascadingNode = CascadeFrom;

                SortCascadingList(CascadeFrom, selectedNode);

                // Flags are recomputed only after the link and the reorder, so they reflect the
                // new structure.
                UpdateAllNodesCascadingAllowed();

                if (Sources.Count > 0)
                {
                    // Sources that are not yet under review are put at the front of
                    // TransferReviews in their current order, and existing entries are not
                    // duplicated.
                    var sourcesNotInTransferReviews = Sources.Where(source => !TransferReviews.Contains(source)).ToList();
                    TransferReviews.InsertRange(0, sourcesNotInTransferReviews);
                }
            }
        }

        public void UpdateAllNodesCascadingAllowed()
        {
            foreach (var destinationNode in Destinations.ToList())
            {
                destinationNode.SetCascadeFromAllowed();
            }
        }

        public void SortCascadingList(Node CascadeFrom, Node CascadeTo)
        {
            
            int insertIndex ;
            // A top-level node that has just received its first child is moved ahead of the plain
            // top-level nodes, which have neither parent nor children. With [P, c1, X] left after
            // removing it, the first plain node is X at index 2, so it is inserted at 2.
            if (CascadeFrom.ParentCascadingNode == null && CascadeFrom.CascadingNodes.Count == 1)
            {
                Destinations.Remove(CascadeFrom);
                insertIndex = Destinations.IndexOf(Destinations.FirstOrDefault(n =>n.ParentCascadingNode == null && n.CascadingNodes.Count == 0));
                if (insertIndex < 0)
                {
                    // If there are no plain top-level nodes, the fallbacks follow in turn. With no
                    // top-level parent the index is 0. If the first parent has grandchildren, the
                    // index is just after the end of its block. Otherwise it is that parent's
                    // child count plus one, so 3 for two children.
                    var firstCannotKeepCascadingParent = Destinations.FirstOrDefault(n =>
                        n.ParentCascadingNode == null && n.CascadingNodes.Count > 0);
                    if (firstCannotKeepCascadingParent == null ||
                        !firstCannotKeepCascadingParent.CascadingNodes.All(cn => cn.CascadingNodes.Count == 0))
                    {
                        if (firstCannotKeepCascadingParent == null)
                        {
                            insertIndex = 0;
                        }
                        else
                        {
                            insertIndex = findKeepCascadingEndIndex(firstCannotKeepCascadingParent) + 1;
                        }
                    }
                    else
                    {
                        insertIndex = firstCannotKeepCascadingParent.CascadingNodes.Count + 1;
                    }
                }
                Destinations.Insert(insertIndex, CascadeFrom);
            }
            
            
            // A source node becomes a destination by leaving Unused and being relabelled. An
            // existing destination is taken out so it can be reinserted at its new place, and
            // nodes in other locations are only inserted.
            switch (CascadeTo.Location)
            {
                case NodeLocation.SOURCES:
                    Unused.Remove(CascadeTo);
                    CascadeTo.Location = NodeLocation.DESTINATIONS;
                    break;
                case NodeLocation.DESTINATIONS:
                    Destinations.Remove(CascadeTo);
                    break;
            }

            // CascadeTo lands just after the block of the child before it, that child's own
            // children included, or right after CascadeFrom when it is the first child.
            var previousChild = CascadeFrom.CascadingNodes.Count > 1 ? CascadeFrom.CascadingNodes[CascadeFrom.CascadingNodes.Count - 2] : null;
            // CascadeFrom at index 3 with a leaf child a at 4 gives index 5 for a newly added b.
            // If a had children of its own, b would go after a's last descendant.
            insertIndex = previousChild == null ? Destinations.IndexOf(CascadeFrom) + 1
                : (previousChild.CascadingNodes.Count > 0 ? findKeepCascadingEndIndex(previousChild) : Destinations.IndexOf(previousChild)) + 1;

            Destinations.Insert(insertIndex, CascadeTo);
        }

        /// <summary>
        /// Find the end index of the node CannotKeepCascading
        /// e.g.
        /// d1
        ///  ┣ d2
        ///  ┗ d3
        ///     ┣ d4
        ///     ┗ d5      <--returns index of this index
        /// d6
        /// </summary>
        private int findKeepCascadingEndIndex(Node keepCascadingNode)
        {
            // The search follows the last child while it has children of its own and recurses until
            // it reaches a last child with none. That last child marks the end of the block.
            var lastChild = keepCascadingNode.CascadingNodes.Last();
            // CascadingNodes must be non-empty here, since Last throws on an empty list. The
            // returned index is only meaningful when Destinations already holds each block in
            // order.
            var lastCannotKeepCascadingParent = lastChild.CascadingNodes.Count > 0 ? lastChild : null;
            if (lastCannotKeepCascadingParent == null)
            {
                return Destinations.IndexOf(keepCascadingNode.CascadingNodes.Last());
            }
            else
            {
                
                return findKeepCascadingEndIndex(lastCannotKeepCascadingParent);
            }
        }
        /// <summary>
        /// Unlinks a node being removed. Its children in Destinations lose their parent reference
        /// but stay where they are, and the node is dropped from its own parent's child list.
        /// </summary>
        private void ResetCascadingNodes(Node removedNode)
        {
            if (removedNode.CascadingNodes.Count > 0)
            {
                // The snapshot of Destinations and of the child list keeps the search independent
                // of any later list changes.
                var nodesToSetNull = Destinations.ToList().Where(n => n.In(removedNode.CascadingNodes.ToArray())).ToList();

                foreach (var node in nodesToSetNull)
                {
                    node.ParentCascadingNode = null;
                }
            }
            if (removedNode.ParentCascadingNode != null)
            {
                removedNode.ParentCascadingNode.CascadingNodes.Remove(removedNode);
            }

            // Permission flags are recomputed because removing a parent or child can change which
            // nodes may cascade.
            UpdateAllNodesCascadingAllowed();
        }
    }
}
