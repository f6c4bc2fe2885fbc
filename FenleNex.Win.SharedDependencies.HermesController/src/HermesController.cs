/*
 * Drives an external Hermes command-line executable to index media paths into clips and to extract
 * metadata, thumbnails and waveform images, then turns its JSON files and console output into
 * typed results. Initialize must run first: it sets the executable path, a cache folder for the
 * JSON files Hermes writes, and the timeouts. Every run builds an argument string, starts the
 * process through Helper.StartProcessAsync with two line handlers, and on success reads a JSON
 * file from the cache or collects file paths from "STATUS:" lines. ProcessClips picks which
 * extraction to run from the settings. A shared counter tags each run so its console lines can be
 * told apart in the debug log.
 */
using CliWrap;
using CliWrap.Buffered;
using Newtonsoft.Json.Linq;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace FenleNex.Win.SharedDependencies.HermesController
{
    /// <summary>
    /// One instance keeps the executable path, cache folder, timeouts and run counter, so all calls
    /// on it share that state.
    /// </summary>
    public class HermesController  : IHermesController, IHermesLogLevel
    {

        private IAbstractLogger _logger;
        /// <summary>
        /// Set only by Initialize; until then these fields hold defaults, and no Hermes run can
        /// start.
        /// </summary>
        private string _processFilePath;
        private string _cachePath;
        private TimeSpan _parsingTimeout;
        private TimeSpan _processingTimeout;
        /// <summary>
        /// Incremented once per started process and used only in log prefixes such as "[m:3]". The
        /// letter names the operation and the separator marks which line handler produced the line.
        /// </summary>
        private long _processId = 0;


        /// <summary>
        /// Created on first access of Instance with the default logger. Initialize still has to be
        /// called on it before use.
        /// </summary>
        private static HermesController _hermesController;
        public static HermesController Instance
        {
            get
            {
                if (_hermesController == null)
                {
                    _hermesController = new HermesController();
                }

                return _hermesController;
            }
        }

        /// <summary>
        /// Used only by Instance, so the singleton gets a logger created for this type.
        /// </summary>
        private HermesController() :this(AbstractLoggerFactory.CreateDefault(typeof(HermesController)))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HermesController"/> class with the given logger.
        /// </summary>
        public HermesController(IAbstractLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Overwrites every setting on each call. The optional logger replaces the current one only
        /// when it is given.
        /// </summary>
        public void Initialize(string processFilePath, string cacheFolderPath, TimeSpan parsingTimeout, TimeSpan processingTimeout, IAbstractLogger? logger = null)
        {
            _processFilePath = processFilePath;
            _cachePath = cacheFolderPath;
            _parsingTimeout = parsingTimeout;
            _processingTimeout = processingTimeout;
            if (logger != null)
            {
                _logger = logger;
            }

            Helper.CreateFolderIfNotExists(_cachePath);
            // Empties the cache folder so that no JSON file left over from an earlier session can
            // be read as a fresh result.
            Helper.ClearDirectory(_cachePath);
        }

        /// <summary>
        /// Retrieves the Hermes version by parsing the output from the Hermes executable.
        /// </summary>
        /// <returns>The Hermes version string, or an empty string if not found.</returns>
        public async Task<string> GetVersion(CancellationToken cancellationToken = default, IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Only lines from the first handler are collected and searched for the version. Lines
            // from the second handler are only logged.
            var lines = new List<string>();
            var arguments = $"--version{LogLevelArgument(logLevel)}";
            // Post-increment: the run is tagged with the counter value before it advances, so runs
            // are numbered 0, 1, 2, and so on.
            long processId = _processId++;

            var success = await Helper.StartProcessAsync(
                _processFilePath,
                arguments,
                _processingTimeout,
                line =>
                {
                    lines.Add(line);
                    LogHermesConsoleLogging(logLevel, $"[v:{processId}] {line}");
                },
                line => LogHermesConsoleLogging(logLevel, $"[v>{processId}] {line}"),
                cancellationToken);

            if (!success)
                return string.Empty;

            // Takes the first line that holds the marker. For a line "HERMES v1.4.2 build" the
            // code below returns "1.4.2 build", the trimmed text after the marker.
            var versionLine = lines.FirstOrDefault(l => l.Contains("HERMES v", StringComparison.Ordinal));

            return versionLine == null
                ? string.Empty
                : versionLine.Substring(versionLine.IndexOf("HERMES v", StringComparison.Ordinal) + "HERMES v".Length).Trim();
        }

        /// <summary>
        /// Indexes the specified file paths using Hermes and returns a list of parsed clips.
        /// </summary>
        /// <param name="paths">The file paths to analyze.</param>
        /// <returns>A list of <see cref="HermesParsedClip"/> objects.</returns>
        public async Task<List<HermesParsedClip>> IndexPaths(string[] paths, ExcludeClipFormats excludeClipFormats = ExcludeClipFormats.NONE, string? additionalArguments = null, CancellationToken cancellationToken = default, IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // The list is returned even after a failure, so callers get whatever clips were parsed
            // and never null.
            var parsedClips = new List<HermesParsedClip>();
            int processedCount = 0;
            int failedCount = 0;

            try
            {
                // Runs Hermes with -z and the parsing timeout. A null or empty result means the
                // run failed or wrote nothing, and the empty list is returned.
                var parsedClipsJson = await GetParsedClipsJson(paths, excludeClipFormats, additionalArguments, cancellationToken, logLevel);
                if (string.IsNullOrEmpty(parsedClipsJson))
                    return parsedClips;
                
                var jsonToken = JToken.Parse(parsedClipsJson);
                // Hermes may write one object or an array. A single object is wrapped so the loop
                // below handles both shapes the same way.
                var items = jsonToken.Type == JTokenType.Array ? jsonToken as JArray : new JArray(jsonToken);
                items ??= new JArray();
                
                // Each item is deserialized on its own, so one bad item is logged and counted in
                // failedCount without dropping the others.
                foreach (var item in items)
                {
                    // Checked per item so that cancellation also stops long JSON lists. The catch
                    // below logs the cancellation and rethrows it.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var clip = item.ToObject<HermesParsedClip>();
                        if (clip != null)
                        {
                            parsedClips.Add(clip);
                            processedCount++;
                        }
                        else
                        {
                            _logger.Warn($"Null clip parsed from item: {item}");
                            failedCount++;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Failed to deserialize clip: {e.Message}. Item: {item}");
                        failedCount++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Error($"Operation canceled in IndexPaths");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception in IndexPaths: {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, including cancellation, so the counts are logged even
                // when the method throws.
                _logger.Debug($"{nameof(IndexPaths)} completed. Successfully parsed: {processedCount}, Failed: {failedCount}");
            }
            return parsedClips;
        }

        /// <summary>
        /// Processes a single clip: extracts metadata, stills, and/or waveforms, writing files
        /// into the settings' destination folder.
        /// </summary>
        /// <param name="clip">The clip to process. Must have at least one asset.</param>
        /// <param name="settings">Extraction settings.</param>
        /// <param name="progress">Optional progress reporting.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="logLevel">Optional Hermes log level override.</param>
        /// <returns>The processed clip result including metadata, first-frame stills, and waveforms.</returns>
        public async Task<HermesProcessedClip?> ProcessClip(
            HermesParsedClip clip, 
            HermesClipSettings settings,
            IProgress<HermesProgress>? progress = null,
            CancellationToken cancellationToken = default,
            IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // ProcessClips either adds a result for its clip or throws, so with one input clip the
            // list holds exactly one element here.
            var results = await ProcessClips(new List<HermesParsedClip> { clip }, settings, progress, cancellationToken, logLevel);
            return results[0];
        }

        /// <summary>
        /// Processes multiple clips: extracts metadata, stills, and/or waveforms for each clip, writing
        /// files into the settings' destination folder.
        /// </summary>
        /// <param name="clips">The clips to process. The first asset of each clip is used as the reference.</param>
        /// <param name="settings">Extraction settings.</param>
        /// <param name="progress">Optional progress reporting.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="logLevel">Optional Hermes log level override.</param>
        /// <returns>A list of processed clip results, in the same order as the input.</returns>
        public async Task<List<HermesProcessedClip>> ProcessClips(
            List<HermesParsedClip> clips,
            HermesClipSettings settings,
            IProgress<HermesProgress>? progress = null,
            CancellationToken cancellationToken = default,
            IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Clips are processed one after another, each with its own Hermes run, so the output
            // order matches the input order.
            var processedClips = new List<HermesProcessedClip>();

            foreach (var clip in clips)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A clip without assets stops the whole batch with an exception instead of being
                // skipped. Results for earlier clips in the same call are lost with it.
                if (clip.ClipAssets == null || clip.ClipAssets.Count == 0)
                {
                    // can not call ProcessClips() if the clips have no assets to process
                    throw new InvalidOperationException($"Clip '{clip.ClipName}' has no assets to process.");
                }

                // Results come back keyed by file path, and the clip's result is always looked up
                // under this first asset's path. When Hermes reports under another key, the result
                // fields stay unset.
                var firstAssetPath = clip.ClipAssets[0].Path;
                var paths = clip.ClipAssets.Select(ca => ca.Path).ToList();
                // A clip with any image-sequence frame is sent as a single path: the common path
                // of all its assets, not a list of frames.
                if (clip.ClipAssets.Any(ca => ca.Type == AssetType.IMAGE_SEQ_FRAME))
                {
                    // works for both, image seq and video. Because Hermes supports single file sequences too (e.g. video.mov).
                    paths = new List<string> { FileFolderHelper.GetCommonPath(paths.ToArray()) };
                }

                // Created before extraction, so a clip whose settings request nothing still yields
                // a result that holds only the parsed clip.
                var result = new HermesProcessedClip { ParsedClip = clip };

                try
                {
                    if (settings.ExtractMetadata)
                    {
                        // When metadata and images are both wanted, one combined Hermes run writes
                        // the metadata file and emits the image STATUS lines, instead of two runs.
                        if (settings.ExtractStills || settings.ExtractAudioWaveForm)
                        {
                            // The fourteen positional arguments, including AudioWaveFormSize, bind
                            // to the private overload. The public overload has no waveform size
                            // parameter.
                            var combined = await ExtractMetadataAndStills(
                                paths,
                                settings.DestinationFolderPath,
                                settings.ThumbCount,
                                settings.ThumbOffset,
                                settings.ThumbSize,
                                settings.Rec709ColorConversion,
                                settings.AudioWaveFormSize,
                                settings.LutFilePath,
                                settings.ThumbNameOverride,
                                settings.AdditionalArguments,
                                settings.ThumbFolderRelativePath,
                                progress,
                                cancellationToken,
                                logLevel);

                            if (combined.TryGetValue(firstAssetPath, out var clipResult))
                            {
                                result.Metadata = clipResult.Metadata;
                                result.Stills = clipResult.Stills;
                                result.Waveforms = clipResult.Waveforms;
                            }
                        }
                        else
                        {
                            // Only metadata is wanted here, so no destination folder is created
                            // and no images are generated.
                            var metadata = await ExtractMetadata(paths, settings.AdditionalArguments, cancellationToken, logLevel);
                            if (metadata.TryGetValue(firstAssetPath, out var meta))
                            {
                                result.Metadata = meta;
                            }
                        }
                    }
                    else if (settings.ExtractStills || settings.ExtractAudioWaveForm)
                    {
                        // Also taken when only waveforms are wanted. The thumbnail flags are still
                        // sent, because the argument string always contains -t and the thumbnail
                        // count.
                        var extracted = await ExtractStills(
                            paths,
                            settings.DestinationFolderPath,
                            settings.ThumbCount,
                            settings.ThumbOffset,
                            settings.ThumbSize,
                            settings.Rec709ColorConversion,
                            settings.AudioWaveFormSize,
                            settings.LutFilePath,
                            settings.ThumbNameOverride,
                            settings.AdditionalArguments,
                            settings.ThumbFolderRelativePath,
                            progress,
                            cancellationToken,
                            logLevel);

                        if (extracted.TryGetValue(firstAssetPath, out var files))
                        {
                            result.Stills = files.thumbnails;
                            result.Waveforms = files.waveforms;
                        }
                    }

                    // Reached only when no exception was thrown, so a clip is never added twice or
                    // added half-filled from a caught failure.
                    processedClips.Add(result);
                }
                catch (OperationCanceledException)
                {
                    _logger.Error($"Operation canceled in {nameof(ProcessClips)} for clip '{clip.ClipName}'");
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Exception in {nameof(ProcessClips)} for clip '{clip.ClipName}': {ex.Message}");
                    throw;
                }
            }
            return processedClips;
        }

        /// <summary>
        /// Processes the files and extracts thumbnails and metadata.
        /// </summary>
        /// <param name="paths">The file paths to process.</param>
        /// <param name="destinationFolderPath">The destination folder for thumbnails.</param>
        /// <param name="thumbCount">Number of thumbnails to extract.</param>
        /// <param name="thumbOffset">Offset for thumbnail extraction.</param>
        /// <param name="thumbSize">Size of the thumbnails.</param>
        /// <param name="rec709ColorConversion">Whether to apply Rec.709 color conversion.</param>
        /// <param name="lutFilePath">Path to the LUT file.</param>
        /// <param name="thumbNameOverride">Override for thumbnail names.</param>
        /// <param name="additionalArguments">Additional arguments for Hermes.</param>
        /// <param name="thumbFolderRelativePath">Relative path for images in the destination folder.</param>
        /// <param name="progress">Progress reporting.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A dictionary mapping file paths to processed clips with metadata and stills.</returns>
        public async Task<Dictionary<string, HermesProcessedClip>> ExtractMetadataAndStills(
            IEnumerable<string> paths,
            string destinationFolderPath,
            int thumbCount,
            int thumbOffset,
            int thumbSize,
            bool rec709ColorConversion = true,
            string? lutFilePath = null,
            string? thumbNameOverride = null,
            string? additionalArguments = null,
            string? thumbFolderRelativePath = null,
            IProgress<HermesProgress>? progress = null,
            CancellationToken cancellationToken = default,
            IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Passes null as the waveform size, so through this overload no waveform size argument
            // is sent to Hermes.
            return await ExtractMetadataAndStills(paths, destinationFolderPath, thumbCount, thumbOffset, thumbSize, rec709ColorConversion, null, lutFilePath, thumbNameOverride, additionalArguments, thumbFolderRelativePath, progress, cancellationToken, logLevel);
        }
        /// <summary>
        /// Extracts only metadata from the files using Hermes.
        /// </summary>
        /// <param name="paths">The paths to processs.</param>
        /// <param name="additionalArguments">Additional arguments for Hermes.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A dictionary mapping file paths to their metadata.</returns>
        public async Task<Dictionary<string, HermesClipMetadata>> ExtractMetadata(
            IEnumerable<string> paths,              
            string? additionalArguments = null,
            CancellationToken cancellationToken = default,
            IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Measures the whole call, including the process run and the file read, for the debug
            // line in finally.
            var stopwatch = Stopwatch.StartNew();
            // The cache file name is derived from the paths by Helper.GenerateTempFileName, with
            // the suffix "_m.json" marking a metadata output.
            var outputFilePath = Path.Combine(_cachePath, $"{Helper.GenerateTempFileName(paths.ToArray())}_m.json");

            // Deletes a stale file with the same name, so a run that writes nothing cannot be
            // mistaken for fresh output.
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            var filesArg = string.Join(" ", paths.Select(filePath => $"-s \"{filePath}\""));

            additionalArguments ??= string.Empty;

            // Each path becomes its own -s "path" pair. For two files the result looks like -s
            // "a.mov" -s "b.mov" -m "cache\x_m.json", followed by the extra arguments and the log
            // level.
            var arguments = $"{filesArg} -m \"{outputFilePath}\" {additionalArguments}{LogLevelArgument(logLevel)}";
            var metadata = new Dictionary<string, HermesClipMetadata>();
            try
            {
                long processId = _processId++;
                var success = await Helper.StartProcessAsync(
                    _processFilePath,
                    arguments,
                    _processingTimeout,
                    line => LogHermesConsoleLogging(logLevel, $"[m:{processId}] {line}"),
                    line => LogHermesConsoleLogging(logLevel, $"[m>{processId}] {line}"),
                    cancellationToken);

                // Unlike the combined extraction, the file's existence is not checked first. If
                // Hermes reports success without writing it, the read throws, and the catch below
                // logs and rethrows.
                if (success)
                {
                    var json = await File.ReadAllTextAsync(outputFilePath);
                    metadata = ParseMetadataJson(json);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Error($"Operation canceled in {nameof(ExtractMetadata)}");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception in {nameof(ExtractMetadata)}: {ex.Message}");
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.Debug($"{nameof(ExtractMetadata)} completed in {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");
            }

            // Empty when the run failed, and otherwise keyed by the FilePath values that Hermes
            // wrote.
            return metadata;
        }

        /// <summary>
        /// Extracts still images (thumbnails) from the specified files.
        /// </summary>
        /// <param name="paths">The file paths to process.</param>
        /// <param name="destinationFolderPath">The destination folder for thumbnails.</param>
        /// <param name="thumbCount">Number of thumbnails to extract.</param>
        /// <param name="thumbOffset">Offset for thumbnail extraction.</param>
        /// <param name="thumbSize">Size of the thumbnails.</param>
        /// <param name="rec709ColorConversion">Whether to apply Rec.709 color conversion.</param>
        /// <param name="lutFilePath">Path to the LUT file.</param>
        /// <param name="thumbNameOverride">Override for thumbnail names.</param>
        /// <param name="additionalArguments">Additional arguments for Hermes.</param>
        /// <param name="thumbFolderRelativePath">Relative path for images in the destination folder.</param>
        /// <param name="progress">Progress reporting.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A dictionary mapping file paths to thumbnail paths.</returns>
        public async Task<Dictionary<string, List<string>>> ExtractStills(
        IEnumerable<string> paths,
        string destinationFolderPath,
        int thumbCount,
        int thumbOffset,
        int thumbSize,
        bool rec709ColorConversion = true,
        string? lutFilePath = null,
        string? thumbNameOverride = null,
        string? additionalArguments = null,
        string? thumbFolderRelativePath = null,
        IProgress<HermesProgress>? progress = null,
        CancellationToken cancellationToken = default,
        IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            var combined = await ExtractStills(paths, destinationFolderPath, thumbCount, thumbOffset, thumbSize, rec709ColorConversion, null, lutFilePath, thumbNameOverride, additionalArguments, thumbFolderRelativePath, progress, cancellationToken, logLevel);
            // Keeps only the thumbnail lists. Waveform paths gathered by the full overload are
            // dropped here.
            return combined.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.thumbnails);
        }

        /// <summary>
        /// Extracts still images (thumbnails) and waveform previews from the specified files.
        /// Internal method with full parameter support.
        /// </summary>
        private async Task<Dictionary<string, (List<string> thumbnails, List<string> waveforms)>> ExtractStills(
          IEnumerable<string> paths,
          string destinationFolderPath,
          int thumbCount,
          int thumbOffset,
          int thumbSize,
          bool rec709ColorConversion = true,
          string? audioWaveFormSize = null,
          string? lutFilePath = null,
          string? thumbNameOverride = null,
          string? additionalArguments = null,
          string? imagesFolderRelativePath = null,
          IProgress<HermesProgress>? progress = null,
          CancellationToken cancellationToken = default,
          IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Both dictionaries are filled during the run by ProcessOutputLine, which parses every
            // line from the first handler.
            var stopwatch = Stopwatch.StartNew();
            var thumbnails = new Dictionary<string, List<string>>();
            var waveforms = new Dictionary<string, List<string>>();

            // Hermes writes the images into this folder, so it is created before the run starts.
            Helper.CreateFolderIfNotExists(destinationFolderPath);

            var filesArg = string.Join(" ", paths.Select(file => $"-s \"{file}\""));
            // Optional flags that are off become empty strings, so the argument string can hold
            // extra spaces between switches.
            var colorArg = rec709ColorConversion ? "-7" : string.Empty;
            var waveformSizeArg = !string.IsNullOrEmpty(audioWaveFormSize)
                ? $"--waveform-image-size \"{audioWaveFormSize}\""
                : string.Empty;
            var lutArg = !string.IsNullOrEmpty(lutFilePath) ? $"-a \"{lutFilePath}\"" : string.Empty;
            var thumbNameArg = !string.IsNullOrEmpty(thumbNameOverride)
                ? $"--thumb-name-override \"{thumbNameOverride}\""
                : string.Empty;
            additionalArguments ??= string.Empty;

            // A trailing backslash is doubled because under Windows command-line rules a single
            // backslash before the closing quote would escape it. "C:\out\" is therefore sent as
            // "C:\out\\".
            var arguments =
                $"{filesArg} -d \"{(destinationFolderPath.EndsWith('\\') ? destinationFolderPath + '\\' : destinationFolderPath)}\" -t -c {thumbCount} -o {thumbOffset} -x {thumbSize} {colorArg} {waveformSizeArg} {lutArg} {thumbNameArg} {additionalArguments}{LogLevelArgument(logLevel)}";

            try
            {
                long processId = _processId++;
                // The first handler both logs the line and collects thumbnail and waveform paths
                // from it. The second handler only logs.
                var success = await Helper.StartProcessAsync(
                    _processFilePath,
                    arguments,
                    _processingTimeout,
                    line => ProcessOutputLine($"[t:{processId}]", line, thumbnails, waveforms, progress, imagesFolderRelativePath, logLevel),
                    line => LogHermesConsoleLogging(logLevel, $"[t>{processId}] {line}"),
                    cancellationToken);

                if (success)
                {
                    var combined = new Dictionary<string, (List<string> thumbnails, List<string> waveforms)>();
                    // Joins the two dictionaries on file path. A file that only produced
                    // thumbnails gets an empty waveform list, and the other way round.
                    foreach (var filePath in thumbnails.Keys.Union(waveforms.Keys))
                    {
                        combined[filePath] = (
                            thumbnails.GetValueOrDefault(filePath, new List<string>()),
                            waveforms.GetValueOrDefault(filePath, new List<string>())
                        );
                    }
                    return combined;
                }

                // On a failed run, any paths already collected from STATUS lines are discarded and
                // an empty dictionary is returned.
                return new Dictionary<string, (List<string>, List<string>)>();
            }
            catch (OperationCanceledException)
            {
                _logger.Error($"Operation canceled in {nameof(ExtractStills)}");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception in {nameof(ExtractStills)}: {ex.Message}");
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.Debug($"{nameof(ExtractStills)} completed in {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");
            }
        }

        /// <summary>
        /// Internal method to combined metadata and stills extraction with full parameter support.
        /// </summary>
        private async Task<Dictionary<string, HermesProcessedClip>> ExtractMetadataAndStills(
                IEnumerable<string> paths,
                string destinationFolderPath,
                int thumbCount,
                int thumbOffset,
                int thumbSize,
                bool rec709ColorConversion = true,
                string? audioWaveFormSize = null,
                string? lutFilePath = null,
                string? thumbNameOverride = null,
                string? additionalArguments = null,
                string? imagesFolderRelativePath = null,
                IProgress<HermesProgress>? progress = null,
                CancellationToken cancellationToken = default,
                IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Same flow as the private ExtractStills with a -m metadata output added, so one
            // process produces both kinds of result.
            var stopwatch = Stopwatch.StartNew();
            var thumbnails = new Dictionary<string, List<string>>();
            var waveforms = new Dictionary<string, List<string>>();

            Helper.CreateFolderIfNotExists(destinationFolderPath);

            // Derived from the paths in the same way as in ExtractMetadata, so both methods use
            // the same cache file name for the same path set. The stale file is removed first for
            // that reason.
            var metadataFilePath = Path.Combine(_cachePath, $"{Helper.GenerateTempFileName(paths.ToArray())}_m.json");

            if (File.Exists(metadataFilePath))
            {
                File.Delete(metadataFilePath);
            }

            var filesArg = string.Join(" ", paths.Select(filePath => $"-s \"{filePath}\""));
            var colorArg = rec709ColorConversion ? "-7" : string.Empty;
            var waveformSizeArg = !string.IsNullOrEmpty(audioWaveFormSize)
                ? $"--waveform-image-size \"{audioWaveFormSize}\""
                : string.Empty;
            var lutArg = !string.IsNullOrEmpty(lutFilePath) ? $"-a \"{lutFilePath}\"" : string.Empty;
            var thumbNameArg = !string.IsNullOrEmpty(thumbNameOverride)
                ? $"--thumb-name-override \"{thumbNameOverride}\""
                : string.Empty;
            additionalArguments ??= string.Empty;

            // Backslash handling and flags match ExtractStills. The only addition is -m with the
            // cache file path.
            var arguments =
                $"{filesArg} -d \"{(destinationFolderPath.EndsWith('\\') ? destinationFolderPath + '\\' : destinationFolderPath)}\" -t -c {thumbCount} -o {thumbOffset} -x {thumbSize} {colorArg} {waveformSizeArg} {lutArg} {thumbNameArg} -m \"{metadataFilePath}\" {additionalArguments}{LogLevelArgument(logLevel)}";

            var results = new Dictionary<string, HermesProcessedClip>();
            try
            {
                long processId = _processId++;
                var success = await Helper.StartProcessAsync(
                    _processFilePath,
                    arguments,
                    _processingTimeout,
                    line => ProcessOutputLine($"[mt:{processId}]", line, thumbnails, waveforms, progress, imagesFolderRelativePath, logLevel),
                    line => LogHermesConsoleLogging(logLevel, $"[mt>{processId}] {line}"),
                    cancellationToken);

                // The file must both exist and the run succeed. Otherwise the results stay empty,
                // even when images were already reported on STATUS lines.
                if (success && File.Exists(metadataFilePath))
                {
                    var json = await File.ReadAllTextAsync(metadataFilePath);
                    var metadata = ParseMetadataJson(json);
                    // The result holds one entry for every path seen in any of the three sources.
                    // Metadata is null for a path that only produced images, and the image lists
                    // are empty for a path that only had metadata.
                    foreach (var filePath in metadata.Keys.Union(thumbnails.Keys).Union(waveforms.Keys))
                    {
                        results[filePath] = new HermesProcessedClip
                        {
                            Metadata = metadata.GetValueOrDefault(filePath),
                            Stills = thumbnails.GetValueOrDefault(filePath, new List<string>()),
                            Waveforms = waveforms.GetValueOrDefault(filePath, new List<string>())
                        };
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Error($"Operation canceled in {nameof(ExtractMetadataAndStills)}");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception in {nameof(ExtractMetadataAndStills)}: {ex.Message}");
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.Debug($"{nameof(ExtractMetadataAndStills)} completed in {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");
            }
            return results;
        }


        /// <summary>
        /// Parses metadata JSON into HermesClipMetadata object(s).
        /// </summary>
        /// <param name="json">JSON string to parse.</param>
        /// <returns>Dictionary mapping file paths to HermesClipMetadata objects.</returns>
        private Dictionary<string, HermesClipMetadata> ParseMetadataJson(string json)
        {
            // Parse problems are logged, never thrown, so callers always get a dictionary,
            // possibly empty.
            var metadataList = new Dictionary<string, HermesClipMetadata>();
            if (string.IsNullOrEmpty(json))
                return metadataList;

            try
            {
                var jsonToken = JToken.Parse(json);
                // A single object is wrapped in an array, just as in IndexPaths.
                var items = jsonToken.Type == JTokenType.Array ? jsonToken as JArray : new JArray(jsonToken);
                items ??= new JArray();

                foreach (var item in items)
                {
                    try
                    {
                        var metadata = item.ToObject<HermesClipMetadata>();
                        // Entries without a FilePath are skipped silently. When two entries share
                        // a FilePath, the later one replaces the earlier.
                        if (metadata?.FilePath != null)
                        {
                            metadataList[metadata.FilePath] = metadata;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to deserialize metadata: {ex.Message}. Item: {item}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to parse metadata JSON: {ex.Message}");
            }
            return metadataList;
        }

        /// <summary>
        /// Processes a line of output from Hermes and updates dictionaries.
        /// </summary>
        private void ProcessOutputLine(
            string logHeader,
            string line,
            Dictionary<string, List<string>> thumbnails,
            Dictionary<string, List<string>> waveforms,
            IProgress<HermesProgress>? progress,
            string? imagesFolderRelativePath,
            IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            // Lines that are not status lines are only logged, at Debug level, when a log level
            // was given.
            if (!line.StartsWith("STATUS:"))
            {
                LogHermesConsoleLogging(logLevel, logHeader + " " + line);
                return;
            }

            try
            {
                // Strip the "STATUS: " prefix and parse the JSON object.
                var statusObj = JObject.Parse(line.Substring("STATUS: ".Length));
                // Only the "thumbnail" and "waveform generation" actions are collected. Any other
                // action passes through and is logged below.
                var action = statusObj["action"]?.ToString();
                if (action == "thumbnail" || action == "waveform generation")
                {
                    var clipUri = statusObj["clip"]?.ToString() ?? string.Empty;
                    var clipPath = new Uri(clipUri).LocalPath;
                    var destination = statusObj["destination"]?.ToString();
                    var progressVal = statusObj["progress"]?.Value<double>() ?? 0;

                    if (!string.IsNullOrEmpty(clipPath) && !string.IsNullOrEmpty(destination))
                    {
                        // With a relative folder given, everything before its first occurrence is
                        // cut off: "D:\out\thumbs\a_1.jpg" with "thumbs" gives "thumbs\a_1.jpg".
                        // If the text is not found, IndexOf returns -1 and Remove throws into the
                        // catch below.
                        var path = imagesFolderRelativePath == null ? destination : destination.Remove(0, destination.IndexOf(imagesFolderRelativePath));
                        if (action == "thumbnail")
                        {
                            if (!thumbnails.ContainsKey(clipPath))
                            {
                                thumbnails[clipPath] = new List<string>();
                            }
                            thumbnails[clipPath].Add(path);
                        }
                        else if (action == "waveform generation")
                        {
                            if (!waveforms.ContainsKey(clipPath))
                            {
                                waveforms[clipPath] = new List<string>();
                            }
                            waveforms[clipPath].Add(path);
                        }

                        // The Hermes fraction is scaled to a percentage: 0.5 becomes 50. The clip
                        // counts as complete when the fraction is within 0.0001 of 1.0.
                        progress?.Report(new HermesProgress
                        {
                            CurrentPath = path,
                            ClipPath = clipPath,
                            Progress = (int)(progressVal * 100),
                            ClipCompleted = Math.Abs(progressVal - 1.0) < 0.0001
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // A status line that cannot be parsed still sends a progress report, with null
                // paths and not completed, so listeners see that activity happened.
                _logger.Error($"Failed to parse STATUS output: {ex.Message}");
                progress?.Report(new HermesProgress
                {
                    CurrentPath = null,
                    ClipPath = null,
                    ClipCompleted = false
                });
            }
            // Reached for every status line, parsed or not, so status lines also appear in the
            // debug log.
            LogHermesConsoleLogging(logLevel, logHeader + " " + line);
        }

        private void LogHermesConsoleLogging(IHermesLogLevel.HermesLogLevel? logLevel, string logLine)
        {
            // The level's value is not used here. Any non-null level makes the line log at Debug,
            // and null suppresses Hermes console logging entirely.
            if (logLevel is {} level)
            {
                _logger.Debug(logLine);
            }
        }

        private static string LogLevelArgument(IHermesLogLevel.HermesLogLevel? logLevel)
        {
            if (logLevel == null)
                return string.Empty;
            // The leading space lets callers append this directly. The enum member name is
            // lowercased, so the flag value is the member's name in lower case.
            return $" --logginglevel {logLevel.Value.ToString().ToLowerInvariant()}";
        }

        /// <summary>
        /// Retrieves parsed clips as JSON using the Hermes executable.
        /// </summary>
        /// <param name="paths">The file paths to analyze.</param>
        /// <param name="additionalArguments">Additional command-line arguments for Hermes.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The parsed clips as a JSON string.</returns>
        private async Task<string?> GetParsedClipsJson(string[] paths, ExcludeClipFormats excludeClipFormats, string? additionalArguments = null, CancellationToken cancellationToken = default, IHermesLogLevel.HermesLogLevel? logLevel = null)
        {
            var stopwatch = Stopwatch.StartNew();

            // The "_z.json" suffix keeps index output apart from the "_m.json" metadata files made
            // for the same path set.
            var outputFileName = Helper.GenerateTempFileName(paths);

            var outputFilePath = Path.Combine(_cachePath, $"{outputFileName}_z.json");
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            additionalArguments ??= string.Empty;

            // Adds one -e "value" pair for each flag set in the mask, apart from NONE. The text
            // comes from GetEnumMemberValue, and the pairs are appended after any caller-supplied
            // arguments.
            if (excludeClipFormats != ExcludeClipFormats.NONE)
            {
                var excludeArgs = new List<string>();
                foreach (ExcludeClipFormats format in Enum.GetValues(typeof(ExcludeClipFormats)))
                {
                    if (format != ExcludeClipFormats.NONE && excludeClipFormats.HasFlag(format))
                    {
                        excludeArgs.Add($"-e \"{format.GetEnumMemberValue()}\"");
                    }
                }

                if (excludeArgs.Count > 0)
                {
                    additionalArguments += " " + string.Join(" ", excludeArgs);
                }
            }

            // Trailing backslashes are trimmed, so a folder path such as "C:\media\" does not
            // escape the closing quote.
            var filesArg = string.Join(" ", paths.Select(path => $"-s \"{path.TrimEnd('\\')}\""));
            var arguments = $"{filesArg} -z \"{outputFilePath}\" {additionalArguments}{LogLevelArgument(logLevel)}";

            try
            {
                long processId = _processId++;
                // Indexing uses the parsing timeout, while every extraction run uses the
                // processing timeout.
                var success = await Helper.StartProcessAsync(
                    _processFilePath,
                    arguments,
                    _parsingTimeout,
                    line => LogHermesConsoleLogging(logLevel, $"[d:{processId}] {line}"),
                    line => LogHermesConsoleLogging(logLevel, $"[d>{processId}] {line}"),
                    cancellationToken);

                // Returns null when the run fails, which IndexPaths treats as no clips. A missing
                // file after a successful run throws and is logged below.
                return success ? await File.ReadAllTextAsync(outputFilePath) : null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without logging here, because IndexPaths logs it.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception in {nameof(GetParsedClipsJson)}: {ex.Message}");
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.Debug($"{nameof(GetParsedClipsJson)} completed in {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");
            }
        }
    }
}
