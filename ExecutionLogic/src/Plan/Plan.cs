/*
 * Builds and holds the ordered list of jobs for one run. The constructor that takes trees wraps
 * them in a single lane. For every source in it, that constructor copies the current settings into
 * the source's workflow and creates the transfer or move jobs. Destinations that cascade are
 * chained into extra transfer groups that read from an earlier destination. After construction,
 * verification, repair and metadata jobs are appended on demand under the shared lock. A repair
 * job first finds the transfer that wrote the failed file, then collects every other copy of the
 * same source file as a possible repair source.
 */
using ExecutionLogic.Job;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using log4net;
using OffShootSettings;
using Resources.Types;
using Sentry;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PlanType = IBusinessLogic.Entities.Plan.IPlan;
using FenleNex.Win.SharedDependencies.Utilities.Guids;

namespace ExecutionLogic.Plan
{
	public class Plan : PlanType, INotifyPropertyChanged
	{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Guards reads and swaps of the job list, and every addition made by the Create methods.
		/// </summary>
		private object _lock = new object();
		private DateTime _creationDate;
		private List<IJob> _jobs;
		/// <summary>
		/// Filled only by the tree constructor, which adds exactly one lane; the other two
		/// constructors leave it empty.
		/// </summary>
		private List<ILane> _lanes = new List<ILane>();

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Setting the value raises PropertyChanged with the property name passed explicitly.
		/// </summary>
		public DateTime CreationDate
		{
			get
			{
				return _creationDate;
			}
			set
			{
				_creationDate = value;

				NotifyPropertyChanged(nameof(CreationDate));
			}
		}
		public IReadOnlyList<ILane> Lanes
		{
			get
			{
				return _lanes;
			}
		}

		/// <summary>
		/// The lock covers only reading or replacing the list reference; the Create methods take
		/// the same lock again when they add to the list.
		/// </summary>
		public List<IJob> Jobs
		{
			get
			{
				lock (_lock)
				{
					return _jobs;
				}
			}
			set
			{
				lock (_lock)
				{
					_jobs = value;
				}
			}
		}
		/// <summary>
		/// A null tree list throws before any lane or job is made; existingTransfers is used to
		/// skip destinations that already have transfers.
		/// </summary>
		public Plan(List<Tuple<SourceNode, DestinationNode[]>> trees, bool alternativeTransferMethod, List<ITransfer> existingTransfers)
		{
			if (trees == null)
			{
				throw new ArgumentNullException("trees are null");
			}
			CreateLanesAndJobs(trees, alternativeTransferMethod, existingTransfers);
		}

		private void CreateLanesAndJobs(List<Tuple<SourceNode, DestinationNode[]>> trees, bool alternativeTransferMethod, List<ITransfer> existingTransfers)
		{
			_lanes.Add(new Lane(trees));

			_logger.Debug("Creating jobs");
			CreateTransferJobsFromTrees(alternativeTransferMethod, existingTransfers);
		}

		/// <summary>
		/// Builds a plan holding a single MHL verification job and no lanes.
		/// </summary>
		public Plan((string fileName, string seal, bool state) mhlDetails, IBusinessLogic.Entities.Nodes.Node node)
		{
			Jobs = new List<IJob>();

			MhlVerificationJob transferGroup = new MhlVerificationJob(mhlDetails, node);

			Jobs.Add(transferGroup as IJob);
		}

		/// <summary>
		/// Of the group built for this source and destination, only its first transfer is kept as a
		/// job.
		/// </summary>
		public Plan(SourceNode source, DestinationNode destination)
		{
			Jobs = new List<IJob>();

			TransferJob transferGroup = new TransferJob(source, destination, SettingProvider.Instance.offShootMode);
			Jobs.Add(transferGroup.Transfers[0] as IJob);
		}

		/// <summary>
		/// Settings are read once for the whole plan, except the checkpoint settings and
		/// MoveEnabled, which are read again for each tree.
		/// </summary>
		private void CreateTransferJobsFromTrees(bool alternativeTransferMethod, List<ITransfer> existingTransfers)
		{
			HashTypeEnum hashType = SettingProvider.Instance.GetValue<HashTypeEnum>("HashingHashType");
			List<HashTypeEnum> legacyChecksums = GetselectedLegacyChecksums();
			// Sidecar MHL files are enabled only when both SidecarMHL and LogEnabled are set.
			bool sidecarMHLEnabled = SettingProvider.Instance.GetValue<bool>("SidecarMHL") && SettingProvider.Instance.GetValue<bool>("LogEnabled");

			bool checkpointAutoEnabled = SettingProvider.Instance.GetValue<bool>("CheckpointAutoEnabled");
			VerificationMode verificationModeType = SettingProvider.Instance.GetValue<VerificationMode>("CheckpointAutoEnabledMode");
			string checkpointAutoEnabledSearchPattern = SettingProvider.Instance.GetValue<string>("CheckpointAutoEnabledSearchPattern");

			bool generateDestinationLogAndMhl = SettingProvider.Instance.GetValue<bool>("LogEnabled");

			// Replaces any earlier list, so the jobs hold exactly the transfers built below.
			Jobs = new List<IJob>();

			foreach (ILane lane in Lanes)
			{
				// Declared per lane, not per tree, so a tree whose end nodes are all existing
				// transfers still sees the previous tree's group here.
				ITransferGroup transferGroup = null;

				ITransferGroup cascadingTransferGroup = null;

				foreach (var tree in lane.Trees)
				{
					List<ITransfer> transfers = new List<ITransfer>();

					// Assigns hashing settings

					tree.Item1.WorkFlow.HashType = hashType;

					tree.Item1.WorkFlow.LegacyChecksums = legacyChecksums;

					// Assigns SidecarMHL creation setting

					tree.Item1.WorkFlow.CreateMHLSidecars = sidecarMHLEnabled;

					// Auto checkpointing overrides the global checkpoint settings for sources
					// whose storage name or volume matches the search pattern. They are read for
					// each tree, so the override does not carry on to later trees.
					bool checkpointEnabled = SettingProvider.Instance.GetValue<bool>("CheckpointEnabled");
					CheckpointMode checkpointType = SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode");
					if (checkpointAutoEnabled)
					{
						if (tree.Item1.Storage.VolumeName.MatchesSearchPattern(tree.Item1.Storage.Name, tree.Item1.Storage.VolumeName, checkpointAutoEnabledSearchPattern))
						{
							checkpointEnabled = CollectionHelper.In(verificationModeType, VerificationMode.ChecksumVerificationEnabled, VerificationMode.MHLVerificationEnabled);

							checkpointType = verificationModeType == VerificationMode.ChecksumVerificationEnabled ? CheckpointMode.Checksum : CheckpointMode.Medium;
						}
					}

					tree.Item1.WorkFlow.CheckpointEnabled = checkpointEnabled;

					tree.Item1.WorkFlow.CheckpointMode = checkpointType;

					// Assigns LogAndMHLEnabled setting

					tree.Item1.WorkFlow.DestinationLogAndMhlEnabled = generateDestinationLogAndMhl;

					// Assign MHL Type
					tree.Item1.WorkFlow.MHLType = SettingProvider.Instance.AllowProOption && checkpointEnabled == true && checkpointType != CheckpointMode.Checksum ? SettingProvider.Instance.GetValue<MHLType>("MHL") : MHLType.None;

					bool moveEnabled = SettingProvider.Instance.GetValue<bool>("MoveEnabled");

					// When no destination lists cascading nodes, the whole tree becomes one group
					// straight from the source; otherwise the chains are resolved first.
					DestinationNode[] destinationNodes = tree.Item2;

					// Cascading detection and creation

					// If there are no cascading Destinations.
					if ((destinationNodes.Where(i => i.CascadingNodeIds.Count > 0)).ToList().Count == 0)
					{
						// Create the Move job if masterCopy and the source is on the same volume as the Destination
						if ((moveEnabled && !alternativeTransferMethod) || (alternativeTransferMethod && !moveEnabled))
						{
							// A move is considered when exactly one of moveEnabled and
							// alternativeTransferMethod is true. It is chosen only for a single
							// destination on the same storage root as the source; everything else
							// becomes a normal transfer.
							if (tree.Item2.Length == 1 && tree.Item1.Storage.RootPath == tree.Item2[0].Storage.RootPath)
							{
								transferGroup = new MoveJob(tree.Item1, tree.Item2, SettingProvider.Instance.offShootMode);
							}
							else
							{
								transferGroup = new TransferJob(tree.Item1, tree.Item2, SettingProvider.Instance.offShootMode, false);
							}
						}
						// Or create the normal transfer
						else
						{
							transferGroup = new TransferJob(tree.Item1, tree.Item2, SettingProvider.Instance.offShootMode, false);
						}

						// Add the Transfers from the original tree structure.
						foreach (ITransfer transfer in transferGroup.Transfers)
						{
							transfers.Add(transfer);
						}
					}
					// Else, we create two transfer groups
					else
					{
						// Each entry pairs a destination that feeds others with the destinations
						// it feeds. Entries are kept parent first.
						List<Tuple<DestinationNode, DestinationNode[]>> cascadingDestinationTrees = new List<Tuple<DestinationNode, DestinationNode[]>>();

						// Loop the cascading tree creation for each DestinationNode until all have been placed in new ordered tree
						while (destinationNodes.Count() > 0)
						{
							// Picks destinations that are fed by another remaining node and feed
							// no remaining node themselves, which are the current ends of the
							// chains.
							IEnumerable<DestinationNode> cascadingNodes = destinationNodes
																			.Where(i => i.CascadingNodeIds.Count == 0 || i.CascadingNodeIds.All((id) => !destinationNodes.ToList().Exists((d) => d.Identifier == id)))
																			.Where((n) => destinationNodes.Any((dn) => dn.CascadingNodeIds.Contains(n.Identifier)));
							// No fed end remains, so every leftover node is fed straight from the
							// source.
							if (cascadingNodes.Count() == 0)
							{
								break;
							}

							foreach (DestinationNode endNode in cascadingNodes)
							{
								bool containsCascadingNodes = false;

								// Finds the node that feeds this end node.
								DestinationNode cascadingNode = destinationNodes.FirstOrDefault((i) => i.CascadingNodeIds.Count > 0 && CollectionHelper.In(endNode.Identifier, i.CascadingNodeIds.ToArray()));

								// The feeding node is resolved only when every one of its targets
								// is itself an end. If any target still feeds a remaining node,
								// this end is skipped for now.
								foreach (var id in cascadingNode.CascadingNodeIds)
								{
									DestinationNode targetNode = destinationNodes.FirstOrDefault((n) => n.Identifier == id);
									if (targetNode.CascadingNodeIds == null || targetNode.CascadingNodeIds.All((id) => !destinationNodes.ToList().Exists((d) => d.Identifier == id)))
									{
										containsCascadingNodes = true;
									}
									else
									{
										containsCascadingNodes = false;
										break;
									}
								}

								if (containsCascadingNodes)
								{
									DestinationNode[] destinations = destinationNodes.Where((i) => CollectionHelper.In(i.Identifier, cascadingNode.CascadingNodeIds.ToArray())).ToArray();

									// Example: for A feeding B and B feeding C, the first pass
									// records (B,[C]) and removes C. The second pass inserts
									// (A,[B]) in front and removes B. A is then left as an end
									// node. The list ends up parent first, so the transfer to B
									// exists before B is used as a source.
									cascadingDestinationTrees.Insert(0, new Tuple<DestinationNode, DestinationNode[]>(cascadingNode, destinations));

									// Removing the targets makes their feeders become ends on the
									// next pass; the while loop restarts after each resolved
									// feeder.
									destinationNodes = destinationNodes.Where((dest) => !CollectionHelper.In(dest, destinations)).ToArray();

									break;
								}
							}
						}

						// Created last in line when all cascadingNodes are empty
						DestinationNode[] endNodes = destinationNodes.Where((dest) => !existingTransfers.Any((et) => et.Identifier == GuidHelper.CombineGuids(tree.Item1.Identifier, dest.Identifier))).ToArray();

						// The end nodes are the destinations left after the loop, minus any that
						// already have a transfer whose identifier combines this source's and the
						// destination's identifiers.
						if (endNodes.Length > 0)
						{
							transferGroup = new TransferJob(tree.Item1, endNodes, SettingProvider.Instance.offShootMode, false);

							foreach (ITransfer transfer in transferGroup.Transfers)
							{
								transfers.Add(transfer);
							}
						}

						// We take the FinalDestinationRoot from the first transferGroup
						string finalDestinationRoot = transferGroup?.Transfers[0].FinalDestinationRoot.Split(destinationNodes[0].Path, StringSplitOptions.None)[1] ?? existingTransfers
							.First((et) => et.SourceNode.Identifier == tree.Item1.Identifier)
							.FinalDestinationRoot
							.Split(destinationNodes[0].Path, StringSplitOptions.None)[1];

						// finalDestinationRoot keeps the text after the first remaining
						// destination's path in a final destination root, taken from transferGroup
						// or else from an existing transfer of this source. For example, root
						// "D:\Backup\Card01" with path "D:\Backup" yields "\Card01", which is
						// reused under every cascading source.
						foreach (var cascadeTransfer in cascadingDestinationTrees)
						{
							// The parent destination becomes a source that keeps a link to the
							// original source and the relative root.
							SourceNode cascadingSource = new SourceNode(cascadeTransfer.Item1, tree.Item1, finalDestinationRoot);

							// A cascading source left from earlier transfers with the same
							// original destination marks destinations that were already copied
							// from it.
							Guid? existingSourceNodeId = existingTransfers
								.FirstOrDefault((et) => et.SourceNode.OriginalDestinationId == cascadingSource.OriginalDestinationId)?
								.SourceNode
								.Identifier;

							Guid cascadingSourceIdentifier = tree.Item1.Identifier;
							// Identifier of the transfer that writes the parent destination. It is
							// found among this tree's new transfers first, which the parent-first
							// order guarantees for chained nodes, and then among the existing
							// ones.
							Guid cascadingJobIdentifier = (transfers.FirstOrDefault((j) => j.DestinationNode.Identifier == cascadeTransfer.Item1.Identifier) ?? existingTransfers.FirstOrDefault((et) => et.DestinationNode.Identifier == cascadeTransfer.Item1.Identifier)).Identifier;

							// Filter to only the nodes that haven't been added previously
							DestinationNode[] cascadeDestinationNodes = existingSourceNodeId != null ? cascadeTransfer.Item2.Where((dest) => !existingTransfers
																	.Any((et) => et.Identifier == GuidHelper.CombineGuids(existingSourceNodeId.Value, dest.Identifier))).ToArray() : cascadeTransfer.Item2;

							// A group is made only when at least one destination is not yet
							// covered; otherwise this cascade level adds nothing.
							if (cascadeDestinationNodes.Length > 0)
							{
								cascadingTransferGroup = new TransferJob(cascadingSource, cascadeDestinationNodes, SettingProvider.Instance.offShootMode, cascadingJobIdentifier, cascadingSourceIdentifier);
							}
							else
							{
								// All destinations were previously added - nothing to do.
								cascadingTransferGroup = null;
							}

							// Add the Transfers from the cascading tree structure.
							if (cascadingTransferGroup != null)
							{
								foreach (ITransfer transfer in cascadingTransferGroup.Transfers)
								{
									// Tags each cascading transfer with the original source, the
									// parent destination and its own destination.
									transfer.CascadeIdentifier = GuidHelper.CombineGuids(tree.Item1.Identifier, cascadeTransfer.Item1.Identifier, transfer.DestinationNode.Identifier);
									transfers.Add(transfer);
								}
							}
						}
					}

					// Jobs are appended tree by tree, with direct transfers before the cascading
					// ones of the same tree.
					Jobs.AddRange(transfers.Cast<IJob>().ToList());
				}
			}
		}

		/// <summary>
		/// Returns an empty list when legacy hashing is off or its type matches no case below.
		/// </summary>
		private List<HashTypeEnum> GetselectedLegacyChecksums()
		{
			List<HashTypeEnum> hashTypes = new List<HashTypeEnum>();

			if (SettingProvider.Instance.GetValue<bool>("HashingLegacyEnabled"))
			{
				switch (SettingProvider.Instance.GetValue<LegacychecksumType>("HashingLegacyType"))
				{
					case LegacychecksumType.MD5:
						{
							hashTypes.Add(HashTypeEnum.MD5);
							break;
						}
					case LegacychecksumType.XXH64:
						{
							hashTypes.Add(HashTypeEnum.XXH64);
							break;
						}
					case LegacychecksumType.XXH128:
						{
							hashTypes.Add(HashTypeEnum.XXH128);
							break;
						}
					// All selects MD5, XXH64 and XXH128 together.
					case LegacychecksumType.All:
						{
							hashTypes.Add(HashTypeEnum.MD5);
							hashTypes.Add(HashTypeEnum.XXH64);
							hashTypes.Add(HashTypeEnum.XXH128);
							break;
						}
				}
			}

			return hashTypes;
		}

		/// <summary>
		/// The new job is appended to the plan as well as returned to the caller.
		/// </summary>
		public IVerificationJob CreateVerificationJob(ITransfer transferJob)
		{
			IVerificationJob verificationJob = new VerificationJob(transferJob);

			lock (_lock)
			{
				Jobs.Add(verificationJob as IJob);
			}

			return verificationJob;
		}

		/// <summary>
		/// Returns null and adds nothing when no transfer is found for the failed file.
		/// </summary>
		public IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationresult)
		{
			IRepairJob repairJobObj = null;

			VerificationResultFailure failedVerificationResult = verificationresult as VerificationResultFailure;

			// The failure's Source is the path of the broken file on the destination, which is
			// matched against successful copy results.
			ITransfer relatedTransferJob = GetTransferJobByFileNameOnDestination(failedVerificationResult.Source);

			if (relatedTransferJob != null)
			{
				List<Tuple<SourceNode, string>> possibleSourcesForRepair = GetPossibleSourcesForRepair(relatedTransferJob, failedVerificationResult.Source);

				// Possible repair sources come first from the original source, then from other
				// destinations of that source. The source's write protection and the verification
				// job's repair information are handed to the repair job.
				repairJobObj = new RepairJob(relatedTransferJob, relatedTransferJob.SourceNode.Storage.WriteProtected, possibleSourcesForRepair, failedVerificationResult, (verificationJob as VerificationJob).VerificationAndRepairInformation);

				lock (_lock)
				{
					Jobs.Add(repairJobObj as IJob);
				}
			}

			return repairJobObj;
		}

		public IMetadataAndThumbnailJob CreateMetadaAndThumbnailJob(ITransfer transferJob)
		{
			// Reads from the transfer's destination as a new source, using the transfer group's
			// clips and the transfer log.
			IMetadataAndThumbnailJob metaAndThumbJob = new MetadataAndThumbnailJob(new SourceNode(transferJob.DestinationNode, transferJob.FinalDestinationRoot), transferJob.TransferGroup.Clips, transferJob.TransferLogJson);

			lock (_lock)
			{
				Jobs.Add(metaAndThumbJob as IJob);
			}

			return metaAndThumbJob;
		}

		private ITransfer GetTransferJobByFileNameOnDestination(string fileName)
		{
			lock (_lock)
			{
			try
			{
				// Matches the first transfer whose final destination root prefixes the file name
				// and that holds a successful copy result with exactly that destination path.
				return Jobs.FirstOrDefault((job) => job is ITransfer && fileName.StartsWith((job as ITransfer).FinalDestinationRoot) && (job as ITransfer).ProcessResults.Any((result) => result is CopyFileResultSucces && (result as CopyFileResultSucces).Destination == fileName)) as ITransfer;
			}
			catch (InvalidOperationException e)
			{
				// On InvalidOperationException, adds a breadcrumb with the file name and every
				// transfer's final destination root, numbered "Destination 1", "Destination 2" and
				// so on, then reports the exception and returns null.
				int j = 1;
				Dictionary<string, string> e_and_v = new Dictionary<string, string>();
				e_and_v.Add("FileName", fileName);
				foreach (var v in Jobs.Where((job) => job is ITransfer).Select((t) => (t as ITransfer).FinalDestinationRoot))
				{
					e_and_v.Add($"Destination {j++}", (string)v);
				}

				SentrySdk.AddBreadcrumb("No TransferJob found", "V&R", null, e_and_v);
				SentrySdk.CaptureException(e);
				return null;
			}
			}
		}

		/// <summary>
		/// Each entry pairs a source with a file path in it. The first entry is always the original
		/// source file.
		/// </summary>
		private List<Tuple<SourceNode, string>> GetPossibleSourcesForRepair(ITransfer originalTransferJob, string brokenFile)
		{
			List<Tuple<SourceNode, string>> nodes = new List<Tuple<SourceNode, string>>();

			// The caller has already matched this transfer on the same copy result, so First finds
			// an entry here.
			string originalSource = (originalTransferJob.ProcessResults.First((result) => result is CopyFileResultSucces && (result as CopyFileResultSucces).Destination == brokenFile) as CopyFileResultSucces).Source;
			nodes.Add(new Tuple<SourceNode, string>(originalTransferJob.SourceNode, originalSource));

			lock (_lock)
			{
			// Checks transfers from the same source to other destinations for their copy of the
			// same original file.
			foreach (ITransfer transferJob in Jobs.Where((job) => job is ITransfer && job.SourceNode.Identifier == originalTransferJob.SourceNode.Identifier && (job as ITransfer).DestinationNode.Identifier != originalTransferJob.DestinationNode.Identifier))
			{
				string copyLoc = null;
				try
				{
					// First throws when a transfer has no successful copy of that file; the
					// exception is swallowed and that destination is skipped.
					copyLoc = (transferJob.ProcessResults.First((result) => result is CopyFileResultSucces && (result as CopyFileResultSucces).Source == originalSource) as CopyFileResultSucces).Destination;
				}
				catch
				{ }

				if (!string.IsNullOrEmpty(copyLoc))
				{
					nodes.Add(new Tuple<SourceNode, string>(new SourceNode(transferJob.DestinationNode, transferJob.FinalDestinationRoot), copyLoc));
				}
			}
			}

			return nodes;
		}

		/// <summary>
		/// CallerMemberName fills in the calling property's name when none is passed.
		/// </summary>
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
