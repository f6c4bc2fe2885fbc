using IBusinessLogic.Entities.BlackWhiteList;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Review;
using OffShootSettings;
using Resources.Types;
using System;
using System.Collections.Generic;
using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;

namespace IBusinessLogic.Entities.WorkFlow
{
    /// <summary>
    /// POCO class that holds the workflow configuration.
    /// </summary>
    public class WorkFlowCopy: IWorkFlow
    {
        /// <inheritdoc cref="IWorkFlow.HashType"/>
        public HashTypeEnum HashType { get; set; }

        /// <summary>
        /// Starts empty, never null, and DeepCopy keeps the same list object, so the copy and the
        /// source share it.
        /// </summary>
        public List<HashTypeEnum> LegacyChecksums { get; set; }

        /// <inheritdoc cref="IWorkFlow.CreateMHLSidecars"/>
        public bool CreateMHLSidecars { get; set; }

        /// <inheritdoc cref="IWorkFlow.CheckpointEnabled"/>
        public bool CheckpointEnabled { get; set; }

        /// <inheritdoc cref="IWorkFlow.CheckpointMode"/>
        public CheckpointMode CheckpointMode { get; set; }

        /// <inheritdoc cref="IWorkFlow.DestinationLogAndMhlEnabled"/>
        public bool DestinationLogAndMhlEnabled { get; set; }

        /// <inheritdoc cref="IWorkFlow.MHLType"/>
        public MHLType MHLType { get; set; }

        /// <summary>
        /// Boolean value that identifies if this workflow was created with PRO license.
        /// </summary>
        public bool Pro { get; set; }

        /// <summary>
        /// A boolean value which indicates if we are using a filter.
        /// </summary>
        public bool FileFilterIsUsed => FilterRules is not null && FilterRules.Length != 0;

        /// <summary>
        /// A boolean value which indicates if we are renaming the file, based on a pattern in the rename configuration field.
        /// </summary>
        public bool RenamingIsUsed => !RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// A boolean value which indicates if we are using a custom folder format.
        /// </summary>
        public bool FolderFormatIsUsed => !FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// A boolean value which indicates if we are using a copy label.
        /// </summary>
        public bool LabelPatternIsUsed => !string.IsNullOrEmpty(LabelPattern);

        /// <summary>
        /// A boolean value which indicates if we are using the labels variables in the rename configuration or folder format.
        /// </summary>
        public bool LabelPatternVariablesUsedInRenamePatternOrFolderFormat => LabelPatternIsUsed &&
            (FolderFormat.ContainsAny(StringComparison.InvariantCultureIgnoreCase, WorkFlowHelper.GetVariablesFromPattern(LabelPattern)) ||
             RenamePattern.ContainsAny(StringComparison.InvariantCultureIgnoreCase, WorkFlowHelper.GetVariablesFromPattern(LabelPattern)));

        /// <summary>
        /// A boolean value which indicates if the original file name is in the rename configuration.
        /// </summary>
        public bool OriginalFileNameInRenamePattern => RenamePattern.ContainsAny(StringComparison.InvariantCultureIgnoreCase, [SettingProvider.Instance.VAR_FILENAME]);

        /// <summary>
        /// A boolean value which indicates if we use one incrementer throughout the whole copy.
        /// </summary>
        public bool IncrementerIsUsed => WorkFlowHelper.IncrementerIsUsed(LabelPattern) || WorkFlowHelper.IncrementerIsUsed(FolderFormat) || WorkFlowHelper.IncrementerIsUsed(RenamePattern);

        /// <summary>
        /// A boolean value which indicates if we use the file counter.
        /// </summary>
        public bool FileCounterIsUsed => WorkFlowHelper.FileCounterIsUsed(FolderFormat) || WorkFlowHelper.FileCounterIsUsed(RenamePattern);

        /// <summary>
        /// A boolean value which indicates if we split into multiple subfolders.
        /// </summary>
        public bool SortIntoFoldersIsUsed => WorkFlowHelper.SortIntoFoldersIsUsed(FolderFormat);

        /// <summary>
        /// A boolean value that identifies if we are using the content date.
        /// </summary>
        public bool ContentDateIsUsed => WorkFlowHelper.ContentDateIsUsed(LabelPattern) || WorkFlowHelper.ContentDateIsUsed(FolderFormat) || WorkFlowHelper.ContentDateIsUsed(RenamePattern) || WorkFlowHelper.ContentDateIsUsed(SourceReview) || WorkFlowHelper.ContentDateIsUsed(ClipReview);

        /// <summary>
        /// Constructor.
        /// </summary>
        public WorkFlowCopy()
        {
            // Set first so callers can add to it without a null check.
            LegacyChecksums = new List<HashTypeEnum>();

            // Default blacklist.
            BlackListFilter = new List<IBlackList>()
            {
                new FolderName("$RECYCLE.BIN"),
                new FolderName("System Volume Information"),
                new FolderName("HedgeEnabled"),
                new FolderName("."),
                new FolderName(".."),
                new FolderName(".DS_Store"),
                new FolderName(".Trashes"),
                new FolderName(".Spotlight-V100"),
                new FolderName(".fseventsd"),
                new FolderName(".MobileBackups"),
                new FolderName(".DocumentRevisions-V100"),
                new FolderName(".TemporaryItems"),
                new FolderName(".}}CP-POOL{{"),
                new FolderName(".afpDeleted"),
                new FolderName("Backups.backupdb"),
                new FileName(".DS_Store"),
                new FileName(".hedge-enabled"),
                new FileName(".file"),
                new WildCardStart("._"),
                new WildCardStart(".dat.nosync")
            };

            // NONE means no checksum is chosen until the caller sets one.
            HashType = HashTypeEnum.NONE;

            // The three Iconik arrays start empty rather than null so loops over them need no null
            // check.
            IconikParameters = Array.Empty<string>();
            IconikSidecarExtensions = Array.Empty<string>();
            IconikSidecarDestinations = Array.Empty<string>();
        }

        /// <inheritdoc cref="IWorkFlow.Name"/>
        public string Name;

        /// <inheritdoc cref="IWorkFlow.Description"/>
        public string Description;

        /// <inheritdoc cref="IWorkFlow.RenamePattern"/>
        public string RenamePattern;

        /// <inheritdoc cref="IWorkFlow.FolderFormat"/>
        public string FolderFormat;

        /// <inheritdoc cref="IWorkFlow.LabelPattern"/>
        public string LabelPattern;

        /// <inheritdoc cref="IWorkFlow.SanatizePatterns"/>
        public string[] SanatizePatterns;

        /// <inheritdoc cref="IWorkFlow.BlackListFilter"/>
        public IReadOnlyList<IBlackList> BlackListFilter;

        /// <inheritdoc cref="IWorkFlow.IgnoreFoldersType"/>
        public IgnoreFoldersType IgnoreFoldersType;

        /// <inheritdoc cref="IWorkFlow.FileFilterType"/>
        public FileFilterType FileFilterType;

        /// <inheritdoc cref="IWorkFlow.IconikParameters"/>
        public string[] IconikParameters;

        /// <inheritdoc cref="IWorkFlow.IconikSidecarExtensions"/>
        public string[] IconikSidecarExtensions;

        /// <inheritdoc cref="IWorkFlow.IconikSidecarDestinations"/>
        public string[] IconikSidecarDestinations;

        /// <inheritdoc cref="IWorkFlow.FilterRules"/>
        public IFilterRule[] FilterRules;

        /// <inheritdoc cref="IWorkFlow.SourceReview"/>
        public ReviewCollection SourceReview;

        /// <inheritdoc cref="IWorkFlow.ClipReview"/>
        public ReviewCollection ClipReview;

        /// <inheritdoc cref="IWorkFlow.ClipReviewValues"/>
        public Dictionary<string, Dictionary<string, string>> ClipReviewValues;

        /// <inheritdoc cref="IWorkFlow.Incrementer"/>
        public string Incrementer;

        /// <summary>
        /// Creates a deep copy of the workflow.
        /// </summary>
        /// <returns> A deep duplicate if the workflow.</returns>
        public WorkFlowCopy DeepCopy()
        {
            // The shallow clone copies value fields and the Pro and checkpoint flags; the
            // reference fields below are then replaced one by one.
            WorkFlowCopy workFlow = (WorkFlowCopy)MemberwiseClone();

            // Each pattern string gets its own copy; SafeStringCopy is used so a null field does
            // not throw here.
            workFlow.Name = Name.SafeStringCopy();
            workFlow.Description = Description.SafeStringCopy();
            workFlow.RenamePattern = RenamePattern.SafeStringCopy();
            workFlow.FolderFormat = FolderFormat.SafeStringCopy();
            workFlow.Incrementer = Incrementer.SafeStringCopy();
            workFlow.LabelPattern = LabelPattern.SafeStringCopy();

            // A null array stays null in the copy through the shallow clone; only a present array
            // is rebuilt.
            if (IconikParameters is not null)
            {
                workFlow.IconikParameters = new string[IconikParameters.Length];
                for (int i = 0; i < IconikParameters.Length; i++)
                {
                    workFlow.IconikParameters[i] = IconikParameters[i].SafeStringCopy();
                }
            }

            // Each rule is copied by its own DeepCopy, so changing a rule in the copy leaves the
            // source unchanged.
            if (FilterRules is not null)
            {
                workFlow.FilterRules = new IFilterRule[FilterRules.Length];
                for (int i = 0; i < FilterRules.Length; i++)
                {
                    workFlow.FilterRules[i] = FilterRules[i]?.DeepCopy();
                }
            }

            // The review collections copy themselves; a null collection stays null in the copy.
            if (SourceReview is not null)
            {
                workFlow.SourceReview = SourceReview.DeepCopy();
            }

            if (ClipReview is not null)
            {
                workFlow.ClipReview = ClipReview.DeepCopy();
            }

            // Rebuilt element by element so the two workflows never share one array; a null array
            // stays null.
            if (SanatizePatterns is not null)
            {
                workFlow.SanatizePatterns = new string[SanatizePatterns.Length];
                for (int i = 0; i < SanatizePatterns.Length; i++)
                {
                    workFlow.SanatizePatterns[i] = SanatizePatterns[i].SafeStringCopy();
                }
            }
            if (IconikSidecarExtensions is not null)
            {
                workFlow.IconikSidecarExtensions = new string[IconikSidecarExtensions.Length];
                for (int i = 0; i < IconikSidecarExtensions.Length; i++)
                {
                    workFlow.IconikSidecarExtensions[i] = IconikSidecarExtensions[i].SafeStringCopy();
                }
            }
            if (IconikSidecarDestinations is not null)
            {
                workFlow.IconikSidecarDestinations = new string[IconikSidecarDestinations.Length];
                for (int i = 0; i < IconikSidecarDestinations.Length; i++)
                {
                    workFlow.IconikSidecarDestinations[i] = IconikSidecarDestinations[i].SafeStringCopy();
                }
            }

            // BlackListFilter, LegacyChecksums and ClipReviewValues are still the source's
            // objects, so changing their contents changes both workflows.
            return workFlow;
        }
    }
}
