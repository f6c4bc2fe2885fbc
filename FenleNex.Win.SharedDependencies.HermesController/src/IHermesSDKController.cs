using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.HermesController
{
    /// <summary>
    /// In-process, synchronous counterpart of IHermesController that loads a library instead of
    /// running an executable.
    /// </summary>
    public interface IHermesSDKController : IHermesLogLevel
    {
        /// <summary>
        /// Initializes the Hermes controller for use.
        /// </summary>
        /// <param name="libraryPath">'Path to the HermesCore DLL file'</param>
        /// <param name="cacheFolderPath">'Path to the cache folder where thumbnails are stored'</param>
        /// <param name="logger">The logger for which to utilize for logging Hermes Controller events.</param>
        void Initialize(string libraryPath, string cacheFolderPath, IAbstractLogger logger = null);

        /// <summary>
        /// Sets the log level for Hermes SDK output messages.
        /// </summary>
        void SetLogLevel(HermesLogLevel level);

        /// <summary>
        /// Retrieves the version of Hermes that is in use.
        /// </summary>
        /// <returns>A version string that represents the Hermes version in use.</returns>
        string GetVersion();

        /// <summary>
        /// Parses the directories provided in the paths parameter, excluding the given patterns and formats.
        /// </summary>
        List<HermesParsedClip> ParseDirectory(IEnumerable<string> paths, IEnumerable<string> excludedPatterns = null, string excludeFormatsCsv = null);

        /// <summary>
        /// Extracts the metadata from the clip list provided.
        /// </summary>
        Dictionary<string, HermesClipMetadata> ExtractMetadata(IEnumerable<string> paths, 
            IEnumerable<string> excludedPatterns = null, string excludeFormatsCsv = null, 
            int gpuPipeline = 0);

        /// <summary>
        /// Extracts the thumbnails (stills) outputting them to destinationDir.
        /// </summary>
        Dictionary<string, List<string>> GenerateThumbnails(IEnumerable<string> paths, string destinationDir, 
            IEnumerable<string> excludedPatterns = null,
            string thumbnailFormat = "jpg", int maxSize = 0,
            int thumbCount = 0, float offsetSeconds = 0, bool rec709 = false, 
            int gpuPipeline = 0,
            string excludeFormatsCsv = null, string applyLutPath = null, string thumbNameOverride = null
            );
    }
}
