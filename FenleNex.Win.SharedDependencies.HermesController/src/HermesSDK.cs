/*
 * Loads a native library from a file path and calls its functions. The constructor binds six
 * exported C functions once. Each public method converts its managed arguments into UTF-8 buffers,
 * calls the matching export, and turns the returned native string into a managed string. That
 * string is copied and then released through the library's own hermes_free_string export. The
 * argument buffers stay alive until the method returns, and the raw text goes back to
 * HermesSDKController for parsing.
 */
using System.Runtime.InteropServices;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;

namespace FenleNex.Win.SharedDependencies.HermesController;

internal sealed class HermesSDK
{
    /// <summary>
    /// Handle from NativeLibrary.Load; every delegate below is resolved from it and only works
    /// while the library stays loaded.
    /// </summary>
    private readonly IntPtr _libraryHandle;
    private readonly FreeStringDelegate _freeString;
    private readonly VersionDelegate _version;
    private readonly SetLogLevelDelegate _setLogLevel;
    private readonly ParseDirectoryDelegate _parseDirectory;
    private readonly ExtractMetadataDelegate _extractMetadata;
    private readonly GenerateThumbnailsDelegate _generateThumbnails;

    public HermesSDK(string libraryPath)
    {
        if (string.IsNullOrWhiteSpace(libraryPath))
        {
            throw new ArgumentException("HermesC path is required.", nameof(libraryPath));
        }

        if (!File.Exists(libraryPath))
        {
            throw new FileNotFoundException("HermesC was not found.", libraryPath);
        }

        // Load throws if the file cannot be loaded as a library, and each GetExport after it
        // throws EntryPointNotFoundException for a missing name, so construction either binds all
        // six functions or fails.
        _libraryHandle = NativeLibrary.Load(libraryPath);
        // The free function comes from the same library so that strings the library allocated are
        // released by its own allocator.
        _freeString = _libraryHandle.GetExport<FreeStringDelegate>("hermes_free_string");
        _version = _libraryHandle.GetExport<VersionDelegate>("hermes_version");
        _setLogLevel = _libraryHandle.GetExport<SetLogLevelDelegate>("hermes_set_log_level");
        _parseDirectory = _libraryHandle.GetExport<ParseDirectoryDelegate>("hermes_parse_directory");
        _extractMetadata = _libraryHandle.GetExport<ExtractMetadataDelegate>("hermes_extract_metadata");
        _generateThumbnails = _libraryHandle.GetExport<GenerateThumbnailsDelegate>("hermes_generate_thumbnails");
    }

    /// <summary>
    /// Throws InvalidOperationException if the export returns a null pointer.
    /// </summary>
    public string Version()
    {
        return _version().ToManagedStringAndFree(pointer => _freeString(pointer));
    }

    /// <summary>
    /// The level is passed straight through with no range check; the native side decides which
    /// numbers mean anything.
    /// </summary>
    public void SetLogLevel(int level)
    {
        _setLogLevel(level);
    }

    public string ParseDirectory(
        string[] paths,
        string[]? excludedPatterns = null,
        string? excludeFormatsCsv = null,
        IAbstractLogger? logger = null)
    {
        // Each using keeps its UTF-8 buffer allocated until the method ends, after the native call
        // has returned, so every pointer handed over stays valid for the whole call.
        using var pathValues = new Utf8StringArray(paths);
        // A null pattern list becomes an empty array, which reaches native code as a null pointer
        // with count 0.
        using var excludedPatternValues = new Utf8StringArray(excludedPatterns ?? []);
        // A null CSV is sent as a null pointer, not as an empty string.
        using var excludeFormatsValue = new Utf8String(excludeFormatsCsv);

        var result = _parseDirectory(
            pathValues.Pointer,
            pathValues.Count,
            excludedPatternValues.Pointer,
            excludedPatternValues.Count,
            excludeFormatsValue.Pointer);
        return CallAndFree(result, logger);
    }

    /// <summary>
    /// gpuPipeline is forwarded as a plain int; the controller's default for it is 0.
    /// </summary>
    public string ExtractMetadata(
        string[] paths,
        string[]? excludedPatterns = null,
        string? excludeFormatsCsv = null,
        int gpuPipeline = 0,
        IAbstractLogger? logger = null)
    {
        using var pathValues = new Utf8StringArray(paths);
        using var excludedPatternValues = new Utf8StringArray(excludedPatterns ?? []);
        using var excludeFormatsValue = new Utf8String(excludeFormatsCsv);

        var result = _extractMetadata(
            pathValues.Pointer,
            pathValues.Count,
            excludedPatternValues.Pointer,
            excludedPatternValues.Count,
            excludeFormatsValue.Pointer,
            gpuPipeline);
        return CallAndFree(result, logger);
    }

    /// <summary>
    /// The parameter order here differs from the native signature, where destinationDir is fifth
    /// and excludeFormatsCsv comes late. The call below places each value by position, so both
    /// lists must be kept in step when a parameter is added.
    /// </summary>
    public string GenerateThumbnails(
        string[] paths,
        string destinationDir,
        string[]? excludedPatterns = null,
        string thumbnailFormat = "jpg",
        int maxSize = 0,
        int thumbCount = 0,
        float offsetSeconds = 0.0f,
        bool rec709 = false,
        int gpuPipeline = 0,
        string? excludeFormatsCsv = null,
        string? applyLutPath = null,
        string? thumbNameOverride = null,
        IAbstractLogger? logger = null)
    {
        using var pathValues = new Utf8StringArray(paths);
        using var excludedPatternValues = new Utf8StringArray(excludedPatterns ?? []);
        using var destinationDirValue = new Utf8String(destinationDir);
        using var thumbnailFormatValue = new Utf8String(thumbnailFormat);
        using var excludeFormatsValue = new Utf8String(excludeFormatsCsv);
        using var applyLutPathValue = new Utf8String(applyLutPath);
        using var thumbNameOverrideValue = new Utf8String(thumbNameOverride);

        var result = _generateThumbnails(
            pathValues.Pointer,
            pathValues.Count,
            excludedPatternValues.Pointer,
            excludedPatternValues.Count,
            destinationDirValue.Pointer,
            thumbnailFormatValue.Pointer,
            maxSize,
            thumbCount,
            offsetSeconds,
            rec709 ? 1 : 0,
            gpuPipeline,
            excludeFormatsValue.Pointer,
            applyLutPathValue.Pointer,
            thumbNameOverrideValue.Pointer);
        return CallAndFree(result, logger);
    }

    /// <summary>
    /// Copies the native result and frees it through hermes_free_string, then logs the full text at
    /// debug level when a logger is given. If the result is null, the exception from
    /// ToManagedStringAndFree propagates and nothing is logged.
    /// </summary>
    private string CallAndFree(IntPtr result, IAbstractLogger? logger)
    {
        var output = result.ToManagedStringAndFree(pointer => _freeString(pointer));
        logger?.Debug("Hermes SDK result: " + output);
        return output;
    }

    /// <summary>
    /// The delegate signatures must match the native exports exactly, including the Cdecl
    /// convention and parameter order, because GetDelegateForFunctionPointer does not check them
    /// against the native function.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr VersionDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetLogLevelDelegate(int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeStringDelegate(IntPtr value);

    /// <summary>
    /// Each string array crosses as a pointer to a table of UTF-8 string pointers, plus a separate
    /// element count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ParseDirectoryDelegate(
        IntPtr paths,
        int pathCount,
        IntPtr excludedPatterns,
        int excludedPatternCount,
        IntPtr excludeFormatsCsv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ExtractMetadataDelegate(
        IntPtr paths,
        int pathCount,
        IntPtr excludedPatterns,
        int excludedPatternCount,
        IntPtr excludeFormatsCsv,
        int gpuPipeline);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GenerateThumbnailsDelegate(
        IntPtr paths,
        int pathCount,
        IntPtr excludedPatterns,
        int excludedPatternCount,
        IntPtr destinationDir,
        IntPtr thumbnailFormat,
        int maxSize,
        int thumbCount,
        float offsetSeconds,
        int rec709,
        int gpuPipeline,
        IntPtr excludeFormatsCsv,
        IntPtr applyLutPath,
        IntPtr thumbNameOverride);
}
