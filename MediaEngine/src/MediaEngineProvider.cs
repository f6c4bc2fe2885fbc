/*
 * Starts and supervises a local media engine executable and calls its HTTP endpoints for status,
 * metadata and stills. StartMediaEngine launches the process on the configured port and tries up
 * to ten consecutive ports. It blocks while the stdout handler looks for the start or failure
 * marker and sets InitializationState. The HttpClient and the status, metadata and stills URLs are
 * fields shared by all requests, so InitializeMediaEngine, which creates the client and then the
 * process, must run before any request. IsMediaEngineRunning and ExtractStills start the engine on
 * demand, and indexing is handed to ClipIndexing on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IBusinessLogic.Entities.BlackWhiteList;
using IBusinessLogic.Entities.Filter;
using log4net;
using MediaEngine.Interfaces;
using Newtonsoft.Json;
using OffShootSettings;
using Resources;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using MediaEngine.API;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MediaEngine
{
	public class MediaEngineProvider : IMediaEngine, INotifyPropertyChanged
	{
		private Process _mediaEngineProcess;
		private HttpClient _httpClient;
		private int _port;
		private string _stillsUrl;
		private string _metaDataUrl;
		private string _statusUrl;
		private Thread _mediaEngineThread;
		/// <summary>
		/// Holds the stdout of the current start attempt only. It is replaced on each attempt, so
		/// text from a failed attempt cannot match a marker.
		/// </summary>
		private StringBuilder _initializationOutput;
		private string _mediaEngineError;
		private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Backs Instance and is created on first read; the public constructor can still create
		/// other instances.
		/// </summary>
		private static IMediaEngine _engineProvider = null;
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Leaves null properties out of the stills request body.
		/// </summary>
		private JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

		public bool MediaEngineInstalled
		{
			// True only if the location constant is set and something exists at ExecutablePath, a
			// separator and that location. The same path is used to start the engine and to find
			// running copies.
			get { return !string.IsNullOrEmpty(Constants.MEDIAENGINE_LOCATION) && FileFolderHelper.FileOrFolderExists(SettingProvider.ExecutablePath + Path.DirectorySeparatorChar + Constants.MEDIAENGINE_LOCATION); }
		}

		private InitializationState _initializationState;
		public InitializationState InitializationState
		{
			get { return _initializationState; }
			// Raises PropertyChanged only when the value actually changes. The output handler sets
			// it from a pool thread, and the polling loops read it.
			private set
			{
				if (_initializationState != value)
				{
					_initializationState = value;
					NotifyPropertyChanged("InitializationState");
				}
			}
		}

		public bool DebugLoggingEnabled { get; set; }

		public static IMediaEngine Instance
        {
            get
            {
                if (_engineProvider == null)
                {
                    _engineProvider = new MediaEngineProvider();
                }
                return _engineProvider;
            }
        }

        public MediaEngineProvider()
		{
			InitializationState = InitializationState.IDLE;
		}

		/// <summary>
		/// Creates the client before the process so status checks work once the engine is up; each
		/// call replaces the HttpClient.
		/// </summary>
		private void InitializeMediaEngine()
		{
			InitializeRestClient();
			RunSolleraMediaEngine();
		}

		public void QuitMediaEngine()
		{
			if (_mediaEngineProcess != null)
			{
				QuitProcess(_mediaEngineProcess);
			}

			if (_mediaEngineThread != null)
			{
				//the monitoring thread ends by itself once the process has exited
				_mediaEngineThread = null;
			}
		}

		private void StopRunningMediaEngineInstance()
		{
			var runningMediaEngines = Process.GetProcessesByName(Constants.MEDIAENGINE_PROCESSNAME);
			//!!!processName == name, not path!!!
			foreach (var mediaEngine in runningMediaEngines)
			{
				// Processes are first matched by name. Only those whose executable path equals
				// this install's path, ignoring case, are killed, so same-named engines elsewhere
				// keep running.
				if (mediaEngine.MainModule != null && mediaEngine.MainModule.FileName.Equals(SettingProvider.ExecutablePath + Path.DirectorySeparatorChar + Constants.MEDIAENGINE_LOCATION, StringComparison.InvariantCultureIgnoreCase))
				{
					QuitProcess(mediaEngine);
				}
			}
		}

		private void QuitProcess(Process process)
		{
			try
			{
				process.Kill();
			}
			catch (Exception ex)
			{
				_logger.Error("Exception occured in QuitProcess. Message: " + ex.Message);
				//ignore any exception: try closing the process, or already closed
			}
		}

		private void RunSolleraMediaEngine()
		{
			StopRunningMediaEngineInstance();
			StartMediaEngine();
		}

		private void StartMediaEngine()
		{
			// With a MediaEnginePort of 8080, the attempts use ports 8080 to 8089. The URLs are
			// rebuilt on each attempt, so later requests go to the port that started.
			_port = SettingProvider.Instance.GetValue<int>("MediaEnginePort");
			Task<string> errorOutput = null;
			// Each attempt ends in INITIALIZED, which stops the loop, or in ERROR, which kills the
			// process and moves on to the next port. After ten failures the state stays ERROR.
			for (var attempt = 0; attempt < 10; attempt++)
			{
				InitializationState = InitializationState.INITIALIZING;
				_initializationOutput = new StringBuilder();

				_stillsUrl = string.Format(Constants.MEDIAENGINE_URL_STILLS, _port + attempt);
				_metaDataUrl = string.Format(Constants.MEDIAENGINE_URL_METADATA, _port + attempt);
				_statusUrl = string.Format(Constants.MEDIAENGINE_URL_STATUS, _port + attempt);

				_mediaEngineProcess = new Process();
				_mediaEngineProcess.StartInfo.FileName = SettingProvider.ExecutablePath + Path.DirectorySeparatorChar + Constants.MEDIAENGINE_LOCATION;
				var debug = DebugLoggingEnabled || SettingProvider.Instance.GetValue<bool>("DebugLoggingEnabled") ? Constants.MEDIAENGINE_DEBUG : string.Empty;
				// The format is filled with the debug flag, the port and, last, the data folder
				// path with its backslashes turned into forward slashes.
				_mediaEngineProcess.StartInfo.Arguments = string.Format(Constants.MEDIAENGINE_ARGUMENTS, debug, _port + attempt, "<MEDIA_ENGINE_LICENSE_KEY>", SettingProvider.OffShootApplicationDataFolder.Replace('\\', '/'));
				if (SettingProvider.Instance.GetValue<bool>("MediaEngineClearCache"))
				{
					_mediaEngineProcess.StartInfo.Arguments += " --me.clear-cache";
				}
				_mediaEngineProcess.StartInfo.CreateNoWindow = true;
				_mediaEngineProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				// Redirection requires UseShellExecute to be false. Stdout feeds the marker
				// handler, and stderr is read whole for the exit log.
				_mediaEngineProcess.StartInfo.UseShellExecute = false;
				_mediaEngineProcess.StartInfo.RedirectStandardError = true;//set to false for online logging
				_mediaEngineProcess.StartInfo.RedirectStandardOutput = true;//set to false for online logging

				// Subscribed on each new Process; the handler unsubscribes itself once it sees a
				// marker or the end of output.
				_mediaEngineProcess.OutputDataReceived += new DataReceivedEventHandler(_mediaEngineProcess_OutputDataReceived);
				try
				{
					_mediaEngineProcess.Start();
					_mediaEngineProcess.BeginOutputReadLine();
					// Read from the start, so a full error pipe cannot block the engine's startup.
					errorOutput = _mediaEngineProcess.StandardError.ReadToEndAsync();
				}
				catch (Exception ex)
				{
					_logger.Error("Error starting MediaEngine: " + ex.Message);
					InitializationState = InitializationState.ERROR;
				}

				// The event is never set, so WaitOne acts as a one-second sleep. The loop ends
				// only when the output handler, or a failed Start, moves the state off
				// INITIALIZING.
				while (InitializationState == InitializationState.INITIALIZING)
				{
					var wait = new ManualResetEvent(false);
					wait.WaitOne(TimeSpan.FromMilliseconds(1000));
				}

				if (InitializationState == InitializationState.ERROR)
				{
					// Kills the failed process before the next attempt overwrites the fields.
					QuitMediaEngine();
				}
				else if (InitializationState == InitializationState.INITIALIZED)
				{
					break;
				}
				//continue existing for-loop
			}
			//end for-loop

			if (InitializationState != InitializationState.ERROR)
			{
				// Runs only after a successful start. The error output ends once the engine closes
				// stderr, so the thread lives as long as the engine. A non-zero exit code is
				// logged with the captured stderr. IsBackground keeps the thread from holding the
				// app open.
				_mediaEngineThread = new Thread(() =>
				{
					// Blocks this background thread until stderr closes, then waits for exit so
					// that ExitCode can be read.
					_mediaEngineError = errorOutput.Result;
					_mediaEngineProcess.WaitForExit();
					if (_mediaEngineProcess.ExitCode != 0)
					{
						var error = new StringBuilder();
						if (!string.IsNullOrEmpty(_mediaEngineError))
						{
							error.AppendLine(_mediaEngineError);
						}
						_logger.Error($"MediaEngine finished with exit code {_mediaEngineProcess.ExitCode}: {error}");
					}
				});
				_mediaEngineThread.IsBackground = true;
				_mediaEngineThread.Start();
			}
		}

		/// <summary>
		/// Runs on a pool thread for each output line. Lines are appended without separators and
		/// searched case-insensitively for the start and failure markers. The end of the output
		/// (a null line) before either marker, as when the engine exits, counts as a failure.
		/// Unsubscribing stops further buffering.
		/// </summary>
		private void _mediaEngineProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			//this output does come to late on read standardError with WaitForExit
			//Resulting in an exception: System.ObjectDisposedException - cannot access a disposed object!
			//Also it's not good practice to use this for production software. In this case it's just monitoring the process which should not break the app
			_initializationOutput.Append(e.Data);
			//Nasty, but would not allow us to start the Media Engine from cmd with dettached visible window (to view output)
			if (_initializationOutput.ToString().IndexOf("Media Engine started", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				_mediaEngineProcess.OutputDataReceived -= _mediaEngineProcess_OutputDataReceived;
				// This state change releases the polling loop in StartMediaEngine.
				InitializationState = InitializationState.INITIALIZED;
			}
			else if (e.Data == null || _initializationOutput.ToString().IndexOf("APPLICATION FAILED TO START", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				_mediaEngineProcess.OutputDataReceived -= _mediaEngineProcess_OutputDataReceived;
				InitializationState = InitializationState.ERROR;
			}

		}

		private void InitializeRestClient()
		{
			_httpClient = new HttpClient();
			_httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
			_httpClient.DefaultRequestHeaders.Add("ContentType", "application/json;charset=UTF-8");
		}

		/// <summary>
		/// Returns false without starting anything when the engine is not installed. The waits
		/// before the first await run on the caller's thread and block it. Setting INITIALIZING
		/// before the status check makes other callers wait until this check or restart is done.
		/// </summary>
		public async Task<bool> IsMediaEngineRunning()
		{
			if (!MediaEngineInstalled)
			{
				return false;
			}

			while (InitializationState == InitializationState.INITIALIZING)
			{
				var wait = new ManualResetEvent(false);
				wait.WaitOne(TimeSpan.FromMilliseconds(1000));
			}
			InitializationState = InitializationState.INITIALIZING;

			if (await MediaEngineRunning())
			{
				InitializationState = InitializationState.INITIALIZED;
				return true;
			}
			else // try initialize
			{
				// Kills the tracked process and starts a fresh one. InitializeMediaEngine returns
				// only after StartMediaEngine has left INITIALIZING, and the last status check
				// decides the result.
				QuitMediaEngine();
				InitializeMediaEngine();

				while (InitializationState == InitializationState.INITIALIZING)
				{
					var wait = new ManualResetEvent(false);
					wait.WaitOne(TimeSpan.FromMilliseconds(1000));
				}
				return await MediaEngineRunning();
			}
		}

		/// <summary>
		/// True only for a 2xx reply whose JSON status is UP in any case. A non-success reply, a
		/// network error or any other exception is logged and gives false.
		/// </summary>
		private async Task<bool> MediaEngineRunning()
		{
			try
			{
				//null when versions mismatch causing MediaEngineThread Exception in MediaEngineProvider so we don't crash on startup
				if (_httpClient == null)
				{
					return false;
				}

				HttpResponseMessage response = await _httpClient.GetAsync(_statusUrl);
				if (response.IsSuccessStatusCode)
				{
					var meStatus = JsonConvert.DeserializeObject<MediaEngineStatus>(await (response.Content.ReadAsStringAsync()));
					if(meStatus.status.Equals("UP", StringComparison.InvariantCultureIgnoreCase))
					{
						return true;
					}
				}
				else
				{
					_logger.Error("Error on getting media engine status");
					var message = await response.Content.ReadAsStringAsync();
					_logger.Error(message);
				}
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("HttpRequest Exception in MediaEngineRunning: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("Exception in MediaEngineRunning: " + ex.Message);
			}

			return false;
		}

		public async Task<List<IClip>> IndexMedia(string[] paths, IReadOnlyList<IBlackList> blackListFilters, IFilterRule[] filterRules, CancellationToken token)
		{
			// Runs the blocking indexing on a pool thread with no clip limit. The token is checked
			// before the report is touched, because BuildMediaQueue returns null when cancelled.
			IReport report = await Task.Run(()=> { return ClipIndexing.BuildMediaQueue(paths, blackListFilters, filterRules, token, -1); });
			return token.IsCancellationRequested ? null : report.Folders.SelectMany(folder => folder.Media).ToList();
		}

		public async Task<MediaEngineMetaData> ExtractMetaData(string fileName)
		{
			MediaEngineMetaData metaData = null;

			try
			{
				// Sends the file path as a file URI in the uri query parameter. Any failure is
				// logged, and null is returned.
				var url = HttpHelper.BuildGetRequest(_metaDataUrl, false, true, "uri", FileFolderHelper.ConvertToFileUriString(fileName));
				var response = await _httpClient.GetAsync(url);
				if (response.IsSuccessStatusCode)
				{
					metaData = JsonConvert.DeserializeObject<MediaEngineMetaData>(await (response.Content.ReadAsStringAsync()));
				}
				else
				{
					_logger.Error("Error on Extracting Metadata, url: " + url);
					var message = await response.Content.ReadAsStringAsync();
					_logger.Error(message);
				}
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("HttpRequest Exception in ExtractMetaData: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("Exception in ExtractMetaData: " + ex.Message);
			}
			return metaData;
		}

		/// <summary>
		/// Declared async void, so callers cannot await it; the collection fills in as each clip's
		/// stills arrive.
		/// </summary>
		public async void ExtractStills(IExtractStillsSettings settings, Dictionary<Guid, string> fileNames, AsyncObservableCollection<IThumbnail> stillsCollection)
		{
			if (InitializationState != InitializationState.INITIALIZED)
			{
				await Task.Run(() => { InitializeMediaEngine(); });
			}

			//assume no intersections between folders
			ITimeBase timeBase = new PercentageTimeBase(settings.NumberOfStills, settings.NumberOfStills);
			// Reserves NumberOfStills placeholders per clip, so 3 clips with 4 stills each give 12
			// slots before any still exists.
			stillsCollection.ReplaceAll(Enumerable.Range(0, fileNames.Count * settings.NumberOfStills).Select(ph => new PlaceHolder()));

			//SettingProvider.OffShootApplicationDataFolder ends with "\\"
			var destination = Path.Combine(SettingProvider.OffShootApplicationDataFolder, Constants.MEDIAENGINE_STILLS);
			FileFolderHelper.CreateFolderIfNotExists(destination);

			int i = 0;
			foreach (var fileName in fileNames)
			{
				MediaEngineStills thumbnails = await ExtractStills(fileName.Key, fileName.Value, settings.Resolution, settings.Format, destination, timeBase);
				if (thumbnails != null)
				{
					// The start index counts only clips that returned stills. If the second of 3
					// clips with 4 stills fails, the third clip's stills start at index 4.
					stillsCollection.ReplaceRange(i++ * settings.NumberOfStills, thumbnails.thumbnails);
				}
			}
		}

		/// <summary>
		/// PUTs the JSON built by CreateStillsInput to the stills URL and returns the parsed reply,
		/// or null after logging any failure.
		/// </summary>
		public async Task<MediaEngineStills> ExtractStills(Guid clipId, string fileName, int size, string format, string destination, ITimeBase timeBase)
		{
			MediaEngineStills stills = null;

			try
			{
				var body = JsonConvert.SerializeObject(CreateStillsInput(clipId, fileName, size, format, destination, timeBase), Formatting.None, _jsonSerializerSettings);
				var httpContent = new StringContent(body, Encoding.UTF8, "application/json");
				var response = await _httpClient.PutAsync(_stillsUrl, httpContent);

				if (response.IsSuccessStatusCode)
				{
					stills = JsonConvert.DeserializeObject<MediaEngineStills>(await (response.Content.ReadAsStringAsync()));	
				}
				else
				{
					_logger.Error("Error on Extracting Stills, request: " + body);
					var message = await response.Content.ReadAsStringAsync();
					_logger.Error(message);
				}
			}
			catch (HttpRequestException ex)
			{
				_logger.Error("HttpRequest Exception in ExtractMetaData: " + ex.Message);
			}
			catch (Exception ex)
			{
				_logger.Error("Exception in ExtractMetaData: " + ex.Message);
			}

			return stills;
		}

		private MediaEngineStillsInput CreateStillsInput(Guid clipId, string fileName, int size, string format, string destination, ITimeBase timeBase)
		{
			MediaEngineStillsInput intput = new MediaEngineStillsInput();

			intput.input.uri = FileFolderHelper.ConvertToFileUriString(fileName);
			// A frames time base sends its frame count; any other time base is sent as its string
			// form in time.
			if (timeBase is FramesTimeBase)
			{
				intput.input.frames = (timeBase as FramesTimeBase).Frames;
			}
			else
			{
				intput.input.time = timeBase.ToString();	
			}
			
			intput.output.size = size;
			intput.output.format = format;
			intput.output.uri = FileFolderHelper.ConvertToFileUriString(destination);
			// Output names are the upper-case clip id followed by a literal '-{index}'; nothing
			// here fills in the index.
			intput.output.filename = clipId.ToString().ToUpper() + "-{index}";

			return intput;
		}

		/// <summary>
		/// Clears the same stills folder that ExtractStills writes to.
		/// </summary>
		public void RemoveStills()
		{ 
			var destination = Path.Combine(SettingProvider.OffShootApplicationDataFolder, Constants.MEDIAENGINE_STILLS);
			FileFolderHelper.ClearFolder(destination, false);
		}

		/// <summary>
		/// CallerMemberName supplies the caller's name when none is passed; the InitializationState
		/// setter passes it explicitly.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
