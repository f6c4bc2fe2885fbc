using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.HermesController
{
    /// <summary>
    /// Process-based controller; every call is async and accepts a cancellation token and a
    /// per-call log level override.
    /// </summary>
    public interface IHermesController : IHermesLogLevel
    {
        /// <summary>
        /// Initializes the HermesController for use.
        /// </summary>
        /// <param name="processFilePath">The path to the Hermes Process executable.</param>
        /// <param name="cacheFolderPath">The path to the Hermes cache folder.</param>
        /// <param name="parsingTimeout">The maximum amount of time a parse can run (per call) before timing out.</param>
        /// <param name="processingTimeout">The maximum amount of time a process can run (per call) before timing out.</param>
        /// <param name="logger">The logger for which to utilize for logging Hermes Controller events.</param>
        void Initialize(string processFilePath, string cacheFolderPath, TimeSpan parsingTimeout, TimeSpan processingTimeout, IAbstractLogger logger = null);

        /// <summary>
        /// Retrieves the version of Hermes in use.
        /// </summary>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>String that represents the Hermes version in use.</returns>
        Task<string> GetVersion(CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);

        /// <summary>
        /// Extracts metadata and thumbnails (stills) from the clip list provided.
        /// </summary>
        /// <param name="paths">The enumerable list of paths to process.</param>
        /// <param name="destinationFolderPath">The path to the output destination directory for thumbnails.</param>
        /// <param name="thumbCount">The number of thumbnails to output for each clip on disk.</param>
        /// <param name="thumbOffset">The time offset to assign a start time for thumb output.</param>
        /// <param name="thumbSize">The maximum size of an output thumbnail.</param>
        /// <param name="rec709ColorConversion">Specify if converting color to rec.709 Gamma 2.2 , sRGB is preferred for PNG (transparency support). Optional - default is true.</param>
        /// <param name="lutFilePath">Specify if applying an optional LUT on the thumbnail. Optional - default is none.</param>
        /// <param name="thumbNameOverride">Specify an override name for the thumbnail.</param>
        /// <param name="additionalArguments">Individual command-line arguments that can be passed directly to override existing default arguments. Whitespace is used as a delimiter.</param>
        /// <param name="thumbFolderRelativePath">The path of the source relative to the base folder, used to place the thumb output in a parallel folder structure under `destinationFolderPath`.</param>
        /// <param name="progress">Specify an optional track to update the current progress of a sequence when tasks need to concurrently run and report progress.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        /// <returns>A dictionary with the clip path as the key and the metadata and thumbnail as the value.</returns>
        Task<Dictionary<string, HermesProcessedClip>> ExtractMetadataAndStills(
            IEnumerable<string> paths, 
            string destinationFolderPath, 
            int thumbCount, 
            int thumbOffset, 
            int thumbSize, 
            bool rec709ColorConversion = true, 
            string lutFilePath = null,
            string thumbNameOverride = null,
            string additionalArguments = null,
            string thumbFolderRelativePath = null,
            IProgress<HermesProgress> progress = null,
            CancellationToken cancellationToken = default,
            HermesLogLevel? logLevel = null
        );

        /// <summary>
        /// Extracts metadata from the clip list provided.
        /// </summary>
        /// <param name="paths">The enumerable list of paths to process.</param>
        /// <param name="additionalArguments">Individual command-line arguments that can be passed directly to override existing default arguments. Whitespace is used as a delimiter.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        /// <returns>A dictionary with the clip path as the key and the metadata as the value.</returns>
        Task<Dictionary<string, HermesClipMetadata>> ExtractMetadata(IEnumerable<string> paths, string additionalArguments = null, CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);

        /// <summary>
        /// Extracts thumbnails (stills) from the clip list provided.
        /// </summary>
        /// <param name="paths">The enumerable list of paths to process.</param>
        /// <param name="destinationFolderPath">The path to the output destination directory for thumbnails.</param>
        /// <param name="thumbCount">The number of thumbnails to output for each clip on disk.</param>
        /// <param name="thumbOffset">The time offset to assign a start time for thumb output.</param>
        /// <param name="thumbSize">The maximum size of an output thumbnail.</param>
        /// <param name="rec709ColorConversion">Specify if converting color to rec.709 Gamma 2.2 , sRGB is preferred for PNG (transparency support). Optional - default is true.</param>
        /// <param name="lutFilePath">Specify if applying an optional LUT on the thumbnail. Optional - default is none.</param>
        /// <param name="thumbNameOverride">Specify an override name for the thumbnail.</param>
        /// <param name="additionalArguments">Individual command-line arguments that can be passed directly to override existing default arguments. Whitespace is used as a delimiter.</param>
        /// <param name="thumbFolderRelativePath">The path of the source relative to the base folder, used to place the thumb output in a parallel folder structure under `destinationFolderPath`.</param>
        /// <param name="progress">Specify and optional track to update the current progress of a sequence when tasks need to concurrently run and report progress.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        /// <returns>A dictionary with the clip path as the key and a list of paths to each thumbnail generated as the value.</returns>
        Task<Dictionary<string, List<string>>> ExtractStills(
            IEnumerable<string> paths, 
            string destinationFolderPath, 
            int thumbCount, 
            int thumbOffset, 
            int thumbSize, 
            bool rec709ColorConversion = true, 
            string lutFilePath = null,
            string thumbNameOverride = null,
            string additionalArguments = null,
            string thumbFolderRelativePath = null,
            IProgress<HermesProgress> progress = null,
            CancellationToken cancellationToken = default,
            HermesLogLevel? logLevel = null
        );

        /// <summary>
        /// Analyzes the directory and parses directory source clips (includes file exclusions provided).
        /// </summary>
        /// <param name="paths">The paths to extract clips.</param>
        /// <param name="excludeClipFormats">The clip formats to exclude.</param>
        /// <param name="additionalArguments">Individual command-line arguments that can be passed directly to override existing default arguments. Whitespace is used as a delimiter.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        Task<List<HermesParsedClip>> IndexPaths(string[] paths, ExcludeClipFormats excludeClipFormats = ExcludeClipFormats.NONE, string additionalArguments = null, CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);
        
        /// <summary>
        /// Processes a clip list, which generates both thumbnails and metadata.
        /// </summary>
        /// <param name="clips">The Hermes-parsed clips as a list of <param>HermesParsedClip</param></param>
        /// <param name="settings">The thumbnail generation settings.</param>
        /// <param name="progress">Specify and optional track to update the current progress of a sequence when tasks need to concurrently run and report progress.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        /// <returns>A list of the processed clips.</returns>
        Task<List<HermesProcessedClip>> ProcessClips(List<HermesParsedClip> clips, HermesClipSettings settings, IProgress<HermesProgress> progress = null, CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);

        /// <summary>
        /// Processes a single clip, which generates both thumbnails and metadata.
        /// </summary>
        /// <param name="clip">The Hermes-parsed clip as <param>HermesParsedClip</param></param>
        /// <param name="settings">The thumbnail generation settings.</param>
        /// <param name="progress">Specify and optional track to update the current progress of a sequence when tasks need to concurrently run and report progress.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="logLevel">Overrides the global file process log level for the current process call.</param>
        /// <returns>The processed clip.</returns>
        Task<HermesProcessedClip> ProcessClip(HermesParsedClip clip, HermesClipSettings settings, IProgress<HermesProgress> progress = null, CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);
    }
}
