/*
 * Verifies the files a transfer wrote at its destination, using the transfer's results and hash
 * type, and tallies the outcomes in VerificationAndRepairInformation. The constructor builds the
 * work queue; Start moves a CREATED or PAUSED job to STARTED, and Execute then runs the queue on
 * the calling thread through a VerificationManager. Each result the manager puts in the result
 * queue is converted, counted and, for a hash mismatch or DIdNOT_MODIFIED, reported through
 * ExecutionEvent. Pauze and Cancel both cancel the shared token; once the manager returns, a
 * paused job keeps its unprocessed queue for a later Start and Execute, and any other run ends in
 * FinishVerificationJob.
 */
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using EventLogging.Interfaces;
using IBusinessLogic.Entities.Job;
using JobEventArgs = IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using log4net;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using Tuple = System.Tuple;

namespace ExecutionLogic.Job
{
	public class VerificationJob : IVerificationJob
	{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Started and stopped with each run, so Elapsed adds up only the time spent executing.
		/// </summary>
		private Stopwatch _stopWatch;

		private VerificationManager _verificationManager;

		/// <summary>
		/// Filled by the VerificationManager, which receives it by ref; each enqueue raises
		/// ResultQueue_ItemEnqueued.
		/// </summary>
		private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> _resultQueue;

		private FileIOParameters _fileVerificationParameters;

		/// <summary>
		/// Processes still to verify; after each run it is replaced by the manager's remaining
		/// queue, so after a pause it holds only unfinished work.
		/// </summary>
		private Queue<IProcess> _processQueue;

		/// <summary>
		/// Guards the changes to STARTED and to EXECUTING so that only one caller of Execute runs
		/// the queue.
		/// </summary>
		private readonly object _lock = new object();

		private CancellationTokenSource _tokenSource;

		private long _totalBytesToProcess;

		/// <summary>
		/// Results in the order received; the last entry is inspected after a pause.
		/// </summary>
		private List<IProcessResult> _processResults;

		public VerificationAndRepairInformation VerificationAndRepairInformation { get; private set; }

		public event JobExecutionEventHandler ExecutionEvent;

		public string CurrentFile { get; private set; }

		public int ValidationProgress { get; private set; }

		public Guid Identifier { get; private set; }

		public JobStatus Status { get; private set; }

		public TimeSpan ElapsedTime { get; private set; }

		public TimeSpan ExpectedTimeRemaining { get; private set; }

		public SourceNode SourceNode { get; private set; }

		public DateTime CreationTime { get; private set; }

		public VerificationJob(ITransfer transferJob)
		{
			CreationTime = DateTime.UtcNow;

			SourceNode = new SourceNode(transferJob.DestinationNode, transferJob.FinalDestinationRoot);

			Identifier = Guid.NewGuid();

			_processResults = new List<IProcessResult>();

			Status = JobStatus.CREATED;
			_stopWatch = new Stopwatch();
			_tokenSource = new CancellationTokenSource();

			VerificationAndRepairInformation = new VerificationAndRepairInformation();

			_fileVerificationParameters = IOLogic.GetCurrentIOParameters();
			// The copy's checksums are of the hash type the transfer used, which the setting may
			// no longer give.
			_fileVerificationParameters.HashType = transferJob.SourceNode.WorkFlow?.HashType ?? _fileVerificationParameters.HashType;
			// Must follow the hash type assignment, since the queue is built with that hash type.
			FillQueueForVerification(transferJob);

			_resultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
			_resultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;
		}

		private void FillQueueForVerification(ITransfer transferJob)
		{
			// Also fills _totalBytesToProcess through out; that total is logged at finish and
			// passed to each read pass.
			_processQueue = IOLogic.CreateDestinationVerificationQueue(false, transferJob.ProcessResults, _fileVerificationParameters.HashType, out _totalBytesToProcess);
		}

		public void Cancel(string? reason = null)
		{
			// A job that never ran, still waits for its worker (STARTED) or is paused has no worker
			// running, so it is finished here at once.
			if (Status == JobStatus.CREATED || Status == JobStatus.STARTED || Status == JobStatus.PAUSED)
			{
				Status = JobStatus.CANCELED;
				FinishVerificationJob(JobStatus.CANCELED);
			}

			// After the first block a STARTED job is already CANCELED, so this reaches only
			// EXECUTING or CANCELING jobs; the running manager sees the token and
			// ExecuteProcessQueue then finishes the job as CANCELED.
			if (Status == JobStatus.STARTED || Status == JobStatus.EXECUTING || Status == JobStatus.CANCELING)
			{
				Status = JobStatus.CANCELING;

				StartStopDurationMeasurement(false);
				_tokenSource.Cancel();
			}
		}

		/// <summary>
		/// Only marks the job ready; Execute does the work. Returns false for a job already
		/// started, executing, cancelling or finished.
		/// </summary>
		public bool Start()
		{
			lock (_lock)
			{
				if (Status == JobStatus.CREATED || Status == JobStatus.PAUSED)
				{
					Status = JobStatus.STARTED;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// stateInfo is not used. Without a prior Start, or for a second caller, it only logs.
		/// </summary>
		public void Execute(object stateInfo)
		{
			bool executionStarted = false;
			lock (_lock)
			{
				if (Status == JobStatus.STARTED)
				{
					Status = JobStatus.EXECUTING;
					executionStarted = true;
				}
			}

			if (executionStarted)
			{
				_logger.Debug($"Executing CheckPoint {Identifier} with {_processQueue.Count} processes");
				VerificationAndRepairInformation.Started = DateTime.Now;
				StartStopDurationMeasurement(true);
				InvokeExecutionEvent();
				// Needed on resume, because the source cancelled by Pauze would stop the new
				// manager at once.
				_tokenSource = new CancellationTokenSource();

				ExecuteProcessQueue();
			}
			else
			{
				_logger.Debug($"CheckPoint {Identifier} was already started");
			}
		}

		/// <summary>
		/// Sets PAUSED before cancelling, so ExecuteProcessQueue keeps the remaining queue instead
		/// of finishing the job when the manager returns.
		/// </summary>
		public void Pauze()
		{
			Status = JobStatus.PAUSED;
			StartStopDurationMeasurement(false);
			_tokenSource.Cancel();
			InvokeExecutionEvent();
		}

		private void ExecuteProcessQueue()
		{
			// On a resume, the previous manager's remaining queue is the work left.
			if (_verificationManager != null)
			{
				_processQueue = _verificationManager.ProcessQueue;
			}

			// SourceReadInformation copies the queue, so only the manager's own queue shows
			// progress.
			SourceReadInformation? verificationReadInformation = new SourceReadInformation(_processQueue, _totalBytesToProcess, SourceNode.Storage);

			_verificationManager = new VerificationManager(true, verificationReadInformation, _tokenSource, _fileVerificationParameters, IOLogic.GetBufferSizeRules(false), ref _resultQueue);

			_verificationManager.Execute();
			// What the manager has not processed is what is left to check.
			_processQueue = _verificationManager.ProcessQueue;

			// Each handler call takes at most one item, so this loop handles results still queued
			// after the manager returns.
			while (_resultQueue.Count > 0)
			{
				ResultQueue_ItemEnqueued(this);
			}

			if (_tokenSource.IsCancellationRequested)
			{
				if (Status == JobStatus.PAUSED)
				{
					StartStopDurationMeasurement(false);

					// A file interrupted by the pause is reported as CANCELED; dropping that result
					// lets it be checked again on resume.
					if (_processResults.Count > 0 && _processResults.Last() is VerificationResultFailure && (_processResults.Last() as VerificationResultFailure).Reason == VerificationFailureReason.CANCELED)
					{
						_processResults.RemoveAt(_processResults.Count - 1);
					}
				}
				else
				{
					FinishVerificationJob(JobStatus.CANCELED);
				}
			}
			else
			{
				FinishVerificationJob(JobStatus.Completed);
			}
		}

		private void FinishVerificationJob(JobStatus status)
		{
			// Entries never processed count as unchecked; for example, 3 left after a cancel add
			// 3.
			if (_processQueue.Count > 0)
			{
				VerificationAndRepairInformation.AddUncheckedFile(_processQueue.Count);
			}

			VerificationAndRepairInformation.VerificationFinished = true;

			// While a repair is pending and unfinished, FinalState is left unset here.
			if (VerificationAndRepairInformation.RepairNeeded == false || VerificationAndRepairInformation.RepairFinished == true)
			{
				VerificationAndRepairInformation.FinalState = status.ToString();
			}

			// Logged before the assignment below, so it shows the status from before this finish.
			_logger.Debug($"Finished executing CheckPoint {Identifier} in {_stopWatch.Elapsed.ToFormattedString()}, Status is {Status} (total size was {_totalBytesToProcess.FormatAsExplorerFileSize()})");
			StartStopDurationMeasurement(false);
			// Set before the event so listeners see the final status.
			Status = status;

			InvokeExecutionEvent();
		}

		private void ResultQueue_ItemEnqueued(object sender)
		{
			// Takes one item whatever the sender is; when IOLogic returns null, the item is
			// dropped without being counted.
			if (_resultQueue.TryDequeue(out Tuple<IProcess, IThreadProcessResult[]>? item))
			{
				IProcessResult? overAllTransferResult = IOLogic.ProcessVerificationProcessResult(item);
				if (overAllTransferResult != null)
				{
					_processResults.Add(overAllTransferResult);
					AddResultToVerificationAndRepairInformation(overAllTransferResult);

					if (overAllTransferResult is VerificationResultFailure)
					{
						VerificationResultFailure verificationResultFailure = (VerificationResultFailure)overAllTransferResult;

						// Only these two reasons raise the failure event; missing, cancelled and
						// other failures are only counted.
						if (verificationResultFailure.Reason == VerificationFailureReason.HASH_MISMATCH || verificationResultFailure.Reason == VerificationFailureReason.DIdNOT_MODIFIED)
						{
							InvokeVerificationFailedEvent2(verificationResultFailure);
						}
					}
				}
			}
		}

		private void StartStopDurationMeasurement(bool start)
		{
			if (start)
			{
				_stopWatch.Start();
			}
			else
			{
				_stopWatch.Stop();
			}
		}

		private void InvokeExecutionEvent()
		{
			ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
		}

		private void InvokeVerificationFailedEvent2(IProcessResult verificationResult)
		{
			ExecutionEvent?.Invoke(this, new JobEventArgs.VerificationFailedEventArgs(verificationResult));
		}

		private void AddResultToVerificationAndRepairInformation(IProcessResult processResult)
		{
			// Results that are neither IProcessSucces nor VerificationResultFailure are not
			// counted.
			if (processResult is IProcessSucces)
			{
				VerificationAndRepairInformation.AddVerificationSucces();
			}
			else if (processResult is VerificationResultFailure)
			{
				VerificationResultFailure verificationResultFailur = (VerificationResultFailure)processResult;

				switch (verificationResultFailur.Reason)
				{
					case VerificationFailureReason.HASH_MISMATCH:
					case VerificationFailureReason.DIdNOT_MODIFIED:
						VerificationAndRepairInformation.AddVerificationFailure(new Tuple<string, long>(verificationResultFailur.Extension, verificationResultFailur.BytesProcessed));
						break;
					case VerificationFailureReason.FileMissing:
						VerificationAndRepairInformation.AddMissingFile();
						break;
					// A file cut off by a pause is not counted, since it is checked again on
					// resume; during a cancel it counts as unchecked.
					case VerificationFailureReason.CANCELED:
						if (Status == JobStatus.CANCELING || Status == JobStatus.CANCELED)
						{
							VerificationAndRepairInformation.AddUncheckedFile();
						}
						break;
					default:
						VerificationAndRepairInformation.AddUncheckedFile();
						break;
				}
			}

		}

		public string GetErrorDescription()
		{
			return string.Empty;
		}
	}

}
