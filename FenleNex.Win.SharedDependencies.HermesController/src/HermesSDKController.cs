/*
 * Exposes the native library to the rest of the program as typed results. Initialize loads the
 * library and sets up a cache folder. After that, each query method turns its enumerables into
 * arrays, calls HermesSDK, and parses the returned text with HermesSDKExtensions. A shared
 * Instance exists alongside directly constructed instances, and each one holds its own loaded
 * library and logger. The version, log-level and query methods throw NullReferenceException if
 * Initialize has not run, because the SDK field is still null.
 */
using FenleNex.Win.SharedDependencies.HermesController.Metadata;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;

namespace FenleNex.Win.SharedDependencies.HermesController;

public class HermesSDKController :
    IHermesSDKController, IHermesLogLevel
{
    public const int DefaultGpuPipeline = 0;

    /// <summary>
    /// Replaced by Initialize when it is given a logger; it is handed to every SDK call, so raw
    /// results are logged at debug level.
    /// </summary>
    private IAbstractLogger _logger;
    private HermesSDK? _hermesSDK;
    private string? _cachePath;
    
    /// <summary>
    /// Created on first read with the default logger, and later reads return the same object;
    /// Initialize must still be called on it.
    /// </summary>
    public static HermesSDKController Instance
    {
        get
        {
            _hermesSDKController ??= new HermesSDKController();
            return _hermesSDKController!;
        }
    }

    private static HermesSDKController? _hermesSDKController;

    public HermesSDKController()
        : this(AbstractLoggerFactory.CreateDefault(typeof(HermesSDKController)))
    {
    }

    public HermesSDKController(IAbstractLogger logger)
    {
        // A null logger is rejected here, while Initialize ignores a null logger and keeps the
        // current one.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Initialize(
        string libraryPath,
        string cacheFolderPath,
        IAbstractLogger? logger = null)
    {    
        // The library loads before any field changes, so if loading throws, the cache path and
        // logger keep their earlier values. A second Initialize loads a new HermesSDK and replaces
        // the old one.
        _hermesSDK = new HermesSDK(libraryPath);
        _cachePath = cacheFolderPath;

        if (logger != null)
        {
            _logger = logger;
        }

        Helper.CreateFolderIfNotExists(_cachePath);
        
        Helper.ClearDirectory(_cachePath);
    }
    
    public void SetLogLevel(IHermesLogLevel.HermesLogLevel level)
    {
        // Only the enum's underlying integer reaches the native side.
        _hermesSDK!.SetLogLevel((int)level);
    }
    
    public string GetVersion()
    {
        return _hermesSDK!.Version();
    }
    
    public List<HermesParsedClip> ParseDirectory(IEnumerable<string> paths,
        IEnumerable<string>? excludedPatterns = null, string? excludeFormatsCsv = null)
    {
        var result = _hermesSDK!.ParseDirectory(
            paths.ToArray(),
            excludedPatterns?.ToArray(),
            excludeFormatsCsv,
            _logger
        );
        
        return result.ParseClips();
    }

    public Dictionary<string, HermesClipMetadata> ExtractMetadata(
        IEnumerable<string> paths,
        IEnumerable<string>? excludedPatterns = null,
        string? excludeFormatsCsv = null,
        int gpuPipeline = DefaultGpuPipeline)
    {
        var result = _hermesSDK!.ExtractMetadata(
            paths.ToArray(),
            excludedPatterns?.ToArray(),
            excludeFormatsCsv,
            gpuPipeline,
            _logger
        );

        // Keys are each entry's filePath; when the output repeats a path, the later entry wins.
        return result.ParseMetadata();
    }

    public Dictionary<string, List<string>> GenerateThumbnails(IEnumerable<string> paths,
        string destinationDir,
        IEnumerable<string>? excludedPatterns = null,
        string thumbnailFormat = "jpg",
        int maxSize = 0,
        int thumbCount = 0,
        float offsetSeconds = 0.0f,
        bool rec709 = false,
        int gpuPipeline = DefaultGpuPipeline,
        string? excludeFormatsCsv = null,
        string? applyLutPath = null,
        string? thumbNameOverride = null)
    {
        var result = _hermesSDK!.GenerateThumbnails(
            paths.ToArray(),
            destinationDir,
            excludedPatterns?.ToArray(),
            thumbnailFormat,
            maxSize,
            thumbCount,
            offsetSeconds,
            rec709,
            gpuPipeline,
            excludeFormatsCsv,
            applyLutPath,
            thumbNameOverride,
            _logger
        );

        // Keys are local source-file paths and values are their local thumbnail paths, in the
        // order the output listed them.
        return result.ParseThumbnailPaths();
    }
}
