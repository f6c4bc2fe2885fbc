/*
 * Runs one job that regenerates clip metadata and thumbnail files listed in a transfer log JSON
 * file, handing each clip to HermesController and checking what it returns. Start moves the job
 * from INITIAL to STARTED, and Execute moves it to EXECUTING under _lock, creates a fresh
 * cancellation token and begins the async clip loop. Execute returns once that loop first awaits.
 * Cancel and Pauze stop the stopwatch and cancel the token, and Execute accepts a PAUSED job
 * again. ExecutionEvent marks the start, a pause and the end, while Status, CurrentFile and
 * ExpectedTimeRemaining raise PropertyChanged.
 */
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using log4net;
using OffShootSettings;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ExecutionLogic.Job
{
    public class MetadataAndThumbnailJob : IMetadataAndThumbnailJob
    {
        /// <summary>
        /// Raised when execution begins, on Pauze, and when the clip loop ends; Cancel alone does
        /// not raise it.
        /// </summary>
        public event JobExecutionEventHandler ExecutionEvent;

        private void InvokeExecutionEvent()
        {
            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Identifier { get; private set; }
        public SourceNode SourceNode { get; private set; }

        /// <summary>
        /// Measured by wall clock from creation, so it keeps growing while the job waits or is
        /// paused; the remaining-time estimate uses _stopWatch instead.
        /// </summary>
        public TimeSpan ElapsedTime => DateTime.Now - this._startTime;

        /// <summary>
        /// Path of the transfer log JSON file, read only when execution runs.
        /// </summary>
        private readonly string _transferLogJson;
        private readonly object _lock = new object();
        private readonly DateTime _startTime;
        private readonly Stopwatch _stopWatch;
        /// <summary>
        /// Created anew on each Execute, so it stays null until the first run; Cancel and Pauze
        /// cancel whichever one is current.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Clips parsed from the original source, used only to look up asset types and clip
        /// formats; null yields an empty lookup.
        /// </summary>
        private List<HermesParsedClip> _parsedClipsOnOriginalSource;
        /// <summary>
        /// Holds the latest error message only; each new error overwrites the previous one, and it
        /// stays empty when nothing was recorded.
        /// </summary>
        private string _error = string.Empty;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DateTime CreationTime { get; private set; }

        private string _currentFile;
        public string CurrentFile
        {
            get { return _currentFile; }
            private set
            {
                if (_currentFile != value)
                {
                    _currentFile = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private TimeSpan _expectedTimeRemaining;
        public TimeSpan ExpectedTimeRemaining
        {
            get { return _expectedTimeRemaining; }
            set
            {
                // Raises PropertyChanged only when the estimate drops: 140 s to 120 s notifies,
                // while 120 s to 150 s or the default zero to any value does not, though the value
                // is still stored.
                var notify = (this._expectedTimeRemaining.TotalSeconds - value.TotalSeconds) > 0;
                _expectedTimeRemaining = value;
                if (notify)
                {
                    NotifyPropertyChanged();
                }
            }
        }

        private JobStatus _status;
        public JobStatus Status
        {
            get { return _status; }
            // Unlike the other properties, this notifies on every assignment, even when the status
            // is unchanged.
            set { _status = value; NotifyPropertyChanged(); }
        }

        public MetadataAndThumbnailJob(SourceNode sourceNode, List<HermesParsedClip> parsedClips, string transferLogJson)
        {
            CreationTime = DateTime.Now;
            this._startTime = CreationTime;
            SourceNode = sourceNode;
            _parsedClipsOnOriginalSource = parsedClips;
            _transferLogJson = transferLogJson;
            this.Identifier = Guid.NewGuid();
            this._stopWatch = new Stopwatch();
            this.Status = JobStatus.INITIAL;
        }

        /// <summary>
        /// Only INITIAL goes straight to CANCELED; STARTED, EXECUTING and CANCELING become
        /// CANCELING and get their token canceled, while PAUSED and finished jobs are left as they
        /// are.
        /// </summary>
        public void Cancel(string reason = null)
        {
            if (this.Status == JobStatus.INITIAL)
            {
                this.Status = JobStatus.CANCELED;
                return;
            }

            if (this.Status == JobStatus.STARTED
                || this.Status == JobStatus.EXECUTING
                || this.Status == JobStatus.CANCELING)
            {
                this.Status = JobStatus.CANCELING;
                this.StartStopDurationMeasurement(start: false);
                // _tokenSource is still null if Cancel comes between Start and Execute, hence the
                // null check.
                _tokenSource?.Cancel();
            }
        }

        public void Execute(object stateInfo)
        {
            var execute = false;
            lock (_lock) //because Execute() could be started from multiple threads
            {
                // PAUSED is accepted so a paused job can resume through Execute; EXECUTING and
                // every other state are refused, so concurrent calls begin the work only once.
                if (this.Status == JobStatus.INITIAL || this.Status == JobStatus.STARTED || this.Status == JobStatus.PAUSED)
                {
                    this.Status = JobStatus.EXECUTING;
                    execute = true;
                }
            }

            if (execute)
            {
                _logger.Debug($"Executing Metadata & Thumbnails {this.Identifier}");
                // The stopwatch resumes without resetting, so time from earlier runs before a
                // pause still counts.
                this.StartStopDurationMeasurement(start: true);
                this.InvokeExecutionEvent();
                // A new source is needed because Pauze or Cancel leaves the previous one canceled
                // for good.
                this._tokenSource = new CancellationTokenSource();
                ExtractMetadataAndThumbnails();
            }
            else
            {
                _logger.Debug($"Metadata & Thumbnails {this.Identifier} was already started");
            }
        }

        /// <summary>
        /// Runs on the caller's thread until the first awaited ProcessClip, then continues
        /// asynchronously; exceptions are turned into a Status rather than rethrown, and every
        /// branch reaches the ExecutionEvent at the bottom.
        /// </summary>
        private async void ExtractMetadataAndThumbnails()
        {
            if (!File.Exists(_transferLogJson))
            {
                _error = $"TransferLogJson '{_transferLogJson}' does not exist.";
                _logger.Error(_error);
                Status = JobStatus.FAILED;
            }
            else
            {
                try
                {
                    bool errorDuringProcessing = false;

                    TransferLogJson transferLogJson = null;
                    try
                    {
                        transferLogJson = JsonConvert.DeserializeObject<TransferLogJson>(File.ReadAllText(_transferLogJson));
                    } 
                    catch (Exception) 
                    {
                        _error = $"Error deserializing transfer log json '{_transferLogJson}'.";
                        _logger.Error(_error);
                        Status = JobStatus.FAILED;

                    }

                    // Null when deserialization threw, in which case the FAILED status set above
                    // stands.
                    if (transferLogJson != null)
                    {
                        var hermesSettings = GetHermesSettings();
                        // Saved before the loop because the shared settings object's ThumbCount is
                        // overwritten with 0 for clips whose thumbnail already exists.
                        var configuredThumbCount = hermesSettings.ThumbCount;
                        var parsedAssetLookup = GetClipsFromTransferLogJson(transferLogJson);

                        var clipCountToProcess = transferLogJson.Clips.Length;
                        var processedClipCount = 0;
                        // Only clips with at least one verified asset are processed. A null result
                        // on any asset makes Equals throw, which ends the whole job as FAILED
                        // through the outer catch.
                        foreach (var clip in transferLogJson.Clips.Where(c => c.Assets.Any(asset => asset.Status.Equals("verified", StringComparison.OrdinalIgnoreCase))))
                        {
                            CurrentFile = clip.Name;

                            var metadataExists = File.Exists(clip.Metadata);
                            var thumbnailExists = File.Exists(clip.Thumbnail);
                            
                            // A partly verified clip, say one verified and one failed asset, has
                            // its existing outputs deleted so both are produced again; a fully
                            // verified clip keeps its files and skips their extraction below.
                            if (clip.Assets.Any(asset => !asset.Status.Equals("verified", StringComparison.OrdinalIgnoreCase)))
                            {
                                if(metadataExists)
                                {
                                    File.Delete(clip.Metadata);
                                    metadataExists = false;
                                }
                                if (thumbnailExists)
                                {
                                    File.Delete(clip.Thumbnail);
                                    thumbnailExists = false;
                                }
                            }
                            
                            // One settings object is mutated for every clip. Stills go into the
                            // thumbnail's folder, named after the lowercased clip Id, and the
                            // Stills check below compares the result against clip.Thumbnail.
                            hermesSettings.DestinationFolderPath = Path.GetDirectoryName(clip.Thumbnail);
                            hermesSettings.ThumbNameOverride = clip.Id.ToString().ToLowerInvariant();
                            // An existing metadata file turns extraction off and an existing
                            // thumbnail sets the still count to 0, so a rerun or resumed job
                            // redoes only missing outputs.
                            hermesSettings.ExtractMetadata = !metadataExists;
                            hermesSettings.ThumbCount = thumbnailExists ? 0 : configuredThumbCount;

                            var parsed = GetHermesParsedClip(clip, parsedAssetLookup);

                            // Passes the current token so Cancel or Pauze can interrupt the clip;
                            // an OperationCanceledException thrown here ends the job as CANCELED.
                            var processed = await HermesController.Instance.ProcessClip(parsed, hermesSettings, null, _tokenSource.Token);
                            // If Hermes returns no metadata, nothing is written and no error is
                            // flagged; a write failure is logged and flagged, but the loop goes
                            // on.
                            if(!metadataExists)
                            {
                                if (processed?.Metadata != null)
                                {
                                    try
                                    {
                                        File.WriteAllText(clip.Metadata, JsonConvert.SerializeObject(processed.Metadata));

                                    }
                                    catch (Exception ex)
                                    {
                                        _error = $"Exception occurred on writing metadata. Message: {ex.Message}";
                                        _logger.Error(_error);
                                        errorDuringProcessing = true;
                                    }
                                }
                            }
                            
                            if(!thumbnailExists)
                            {
                                if(processed?.Stills != null)
                                {
                                    var expectedThumbnailUri = $"file:///{clip.Thumbnail.Replace('\\', '/').TrimStart('/')}";
                                    var thumbnailCreated = processed.Stills.Any(s => Uri.UnescapeDataString(s).Equals(expectedThumbnailUri, StringComparison.OrdinalIgnoreCase));
                                    errorDuringProcessing = errorDuringProcessing || !thumbnailCreated;
                                }
                            }

                            processedClipCount++;
                            // Average stopwatch time per processed clip times clips left, with the
                            // total taken from every clip in the log: 60 s after 3 of 10 clips
                            // gives 20 s times 7, or 140 s.
                            ExpectedTimeRemaining = TimeSpan.FromTicks(this._stopWatch.Elapsed.Ticks / processedClipCount * (clipCountToProcess - processedClipCount));
                        }

                        // A flagged metadata write failure or missing thumbnail downgrades the
                        // result without having stopped the loop.
                        Status = errorDuringProcessing ? JobStatus.COMPLETED_WITH_ERRORS : JobStatus.Completed;
                    }
                }
                catch (OperationCanceledException )
                {
                    Status = JobStatus.CANCELED;
                    _logger.Info($"Metadata & Thumbnails job {Identifier} was canceled.");
                }
                catch (Exception ex)
                {
                    _error = $"Error occurred in ExtractMetadataAndThumbnails. Message: {ex.Message}";
                    _logger.Error(_error);
                    Status = JobStatus.FAILED;
                }
            }

            // Raised on every path, including the missing-file and failure cases, so listeners can
            // read the final Status.
            this.InvokeExecutionEvent();
        }

        private Dictionary<string, (AssetType Type, ClipFormat Format)> GetClipsFromTransferLogJson(TransferLogJson transferLogJson)
        {
            // Builds a lookup from each source asset path, with everything before its first
            // path separator dropped, to that asset's type and its clip's format. For example
            // "D:\Card\A001.mov" becomes the key "\Card\A001.mov". Paths without a separator are
            // skipped. Keys ignore case, and when two assets share a key the first one wins.
            return (_parsedClipsOnOriginalSource ?? Enumerable.Empty<HermesParsedClip>())
                .SelectMany(
                    pc => pc.ClipAssets.Select(
                        pa => new
                        {
                            Path = pa.Path,
                            Type = pa.Type,
                            Format = pc.Format,
                        }))
                .Where(x => !string.IsNullOrEmpty(x.Path) && x.Path.Contains(Path.DirectorySeparatorChar))
                .GroupBy(x => x.Path.Substring(x.Path.IndexOf(Path.DirectorySeparatorChar)), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => (g.First().Type, g.First().Format),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds a parsed clip that points at the copied files: asset paths come from each
        /// destination under the source node's storage root, while types and format come from the
        /// lookup keyed by source path. Format is taken from the first asset whose source path is
        /// found, else the enum default.
        /// </summary>
        private HermesParsedClip GetHermesParsedClip(Clip clip, Dictionary<string, (AssetType Type, ClipFormat Format)> parsedAssetLookup)
        {
            return new HermesParsedClip()
            {
                ClipName = clip.Name,
                Format = clip.Assets
                    .Select(asset => asset.Source?.Path ?? string.Empty)
                    .Where(path => parsedAssetLookup.ContainsKey(path))
                    .Select(path => parsedAssetLookup[path].Format)
                    .FirstOrDefault(),
                ClipAssets = clip.Assets.Select(asset =>
                {
                    // On a miss TryGetValue leaves info at its default, so the asset gets the
                    // default AssetType.
                    parsedAssetLookup.TryGetValue(asset.Source?.Path ?? string.Empty, out var info);
                    // Leading separators are trimmed because Path.Combine drops the root when the
                    // second part is rooted: root E:\ with destination \Card\A001.mov gives
                    // E:\Card\A001.mov rather than \Card\A001.mov.
                    return new ClipAsset()
                    {
                        Path = Path.Combine(this.SourceNode.Storage.RootPath, asset.Destination.Path.TrimStart(Path.DirectorySeparatorChar)),
                        Type = info.Type
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// Reads the reporting settings anew on each call; ExtractMetadata, DestinationFolderPath
        /// and ThumbCount here are only starting values that the loop overwrites per clip.
        /// </summary>
        private HermesClipSettings GetHermesSettings()
        {
            return new HermesClipSettings()
            {
                ExtractMetadata = true,
                DestinationFolderPath = null,
                ThumbCount = SettingProvider.Instance.GetValue<int>("ReportingNumberOfStills"),
                ThumbOffset = SettingProvider.Instance.GetValue<int>("ReportingOffsetFirstStill"),
                ThumbSize = SettingProvider.Instance.GetValue<int>("ReportingStillResolution"),
                Rec709ColorConversion = SettingProvider.Instance.GetValue<bool>("ReportingRec709ColorConversionEnabled"),
                LutFilePath = SettingProvider.Instance.GetValue<string>("ReportingLutFile"),
            };
        }

        /// <summary>
        /// Returns the last recorded message, or an empty string if none was recorded.
        /// </summary>
        public string GetErrorDescription()
        {
            return this._error;
        }

        /// <summary>
        /// Sets PAUSED whatever the current state, even a finished one, stops the stopwatch and
        /// cancels the token; Execute then starts over from the first clip, skipping outputs
        /// already on disk.
        /// </summary>
        public void Pauze()
        {
            this.Status = JobStatus.PAUSED;
            this.StartStopDurationMeasurement(start: false);
            this._tokenSource?.Cancel();
            this.InvokeExecutionEvent();
        }

        /// <summary>
        /// Returns true only for the call that moves INITIAL to STARTED; the lock makes that check
        /// and set atomic against other Start and Execute calls.
        /// </summary>
        public bool Start()
        {
            lock (_lock) //because Start() methods could be fired from different threads
            {
                if (this.Status == JobStatus.INITIAL)
                {
                    this.Status = JobStatus.STARTED;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Stopwatch Start and Stop don't reset it, so elapsed time adds up across pause and resume
        /// and leaves out paused spans.
        /// </summary>
        private void StartStopDurationMeasurement(bool start)
        {
            if (start)
            {
                this._stopWatch.Start();
            }
            else
            {
                this._stopWatch.Stop();
            }
        }

        /// <summary>
        /// Deserialization shapes for the transfer log; properties without JsonProperty match JSON
        /// names through Newtonsoft's case-insensitive default.
        /// </summary>
        private class TransferLogJson
        {
           public Clip[] Clips { get; set; }
        }
        /// <summary>
        /// In the JSON, jsonLocation holds the metadata file path and thumbnailLocation the
        /// thumbnail path.
        /// </summary>
        private class Clip
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            [JsonProperty("jsonLocation")]
            public string Metadata { get; set; }
            [JsonProperty("thumbnailLocation")]
            public string Thumbnail { get; set; }
            public Asset[] Assets { get; set; }
        }

        private class Asset
        {
            public AssetFile Source { get; set; }
            public AssetFile Destination { get; set; }
            /// <summary>
            /// The JSON result field; an asset counts as verified only when it equals "verified",
            /// ignoring case.
            /// </summary>
            [JsonProperty("result")]
            public string Status { get; set; }
        }

        /// <summary>
        /// Source paths are looked up as they stand against keys that start at the first separator,
        /// while destination paths are joined to the storage root.
        /// </summary>
        public class AssetFile
        {
            public string FileName { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// One logger shared by all instances of this type.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
