/*
 * The contract of the local media engine: checking and quitting the engine process, indexing
 * folders into clips, and reading the metadata and stills of those clips.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IBusinessLogic.Entities.BlackWhiteList;
using IBusinessLogic.Entities.Filter;
using MediaEngine.API;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace MediaEngine.Interfaces
{
    /// <summary>
    /// The local media engine: indexes clips, and reads their metadata and stills from the engine
    /// process.
    /// </summary>
    public interface IMediaEngine
    {
        bool MediaEngineInstalled { get; }
        InitializationState InitializationState { get; }
        bool DebugLoggingEnabled { get; set; }
        void QuitMediaEngine();
        Task<bool> IsMediaEngineRunning();
        Task<List<IClip>> IndexMedia(string[] paths, IReadOnlyList<IBlackList> blackListFilters, IFilterRule[] filterRules, CancellationToken token);
        Task<MediaEngineMetaData> ExtractMetaData(string fileName);
        /// <summary>
        /// Fills the observable collection with stills for the files keyed by clip id, and returns
        /// no task.
        /// </summary>
        void ExtractStills(IExtractStillsSettings settings, Dictionary<Guid, string> fileNames, AsyncObservableCollection<IThumbnail> stillsCollection);
        /// <summary>
        /// Extracts the stills of one clip to the destination, at the points the time base gives as
        /// text.
        /// </summary>
        Task<MediaEngineStills> ExtractStills(Guid clipId, string fileName, int size, string format, string destination, ITimeBase timeBase);
        void RemoveStills();
    }
}
