/*
 * Moves the items waiting in the source process queue one at a time on a thread-pool worker, while
 * Execute blocks its caller until that worker finishes. Each dequeued item is passed to
 * MovefileOrFolder, and the item plus its result go into the shared result queue given to the
 * constructor. The loop ends when the queue is empty or _fatalExceptionOrCanceled is true. Cancel
 * only signals the shared cancellation token source.
 */
using System;
using System.Threading;
using ExecutionLogic.DataModels;
using IBusinessLogic.Entities.Process;
using System.Diagnostics;
using log4net;
using System.Reflection;
using Resources;
using IBusinessLogic.Entities.Progress;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace ExecutionLogic.Logic
{
	public partial class MoveManager : ITransferManager
	{
		#region Data Fields

		protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private SourceReadInformation _sourceReadInformation;
		private DestinationTransferInformation _destinationTransferInformation;

		/// <summary>
		/// Holds the result array of the item being moved; ProcessIndexedItems replaces it with a
		/// new one-element array for each item.
		/// </summary>
		private IThreadProcessResult[] _processResults = new IThreadProcessResult[1];

		private CancellationTokenSource _cancellationTokenSource;
		private ManualResetEvent _waitHandle;
		private bool _fatalExceptionOrCanceled;
		private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> _resultQueue;

		private string _shortFileName;

		private long _totalBytesMoved = 0;
		private Stopwatch _stopWatchMove;

		#endregion

		#region Events

		#region Fatal Exception On Processor Event

		public event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

		#endregion

		#endregion

		#region Constructors

		public MoveManager(SourceReadInformation sourceReadInformation, DestinationTransferInformation destinationTransferInformation, CancellationTokenSource cancelTokenSource,
		ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue)
		{
			_sourceReadInformation = sourceReadInformation;
			_destinationTransferInformation = destinationTransferInformation;
			_cancellationTokenSource = cancelTokenSource;
			_resultQueue = resultQueue;
		}

		#endregion

		#region Public Methods

		public void Execute()
		{
			// With an empty queue, no worker starts and no wait handle is created.
			if (_sourceReadInformation.ProcessQueue.Count > 0)
			{
				_waitHandle = new ManualResetEvent(false);
				_waitHandle.Reset();

				ThreadPool.QueueUserWorkItem(_ =>
				{
					 try
					{
						ProcessIndexedItems();
					}
					finally
					{
						_logger.Debug("Move Manager exited");

						// Signalling in finally lets WaitOne return even when ProcessIndexedItems
						// throws, so Execute cannot hang.
						_waitHandle.Set();
					}
				});

				_waitHandle.WaitOne();
			}
		}

		/// <summary>
		/// The index is ignored, and cancelling affects every holder of this token source.
		/// </summary>
		public void Cancel(int index)
		{
			_cancellationTokenSource.Cancel();
		}

		#endregion

		#region Private Methods

		private void ProcessIndexedItems()
		{
			// ReportProgress reads this stopwatch, so it needs this method to have created it
			// first.
			_stopWatchMove = new Stopwatch();

			_stopWatchMove.Start();

			while (_sourceReadInformation.ProcessQueue.Count > 0 && _fatalExceptionOrCanceled != true)
			{
				IProcess process = _sourceReadInformation.ProcessQueue.Dequeue();

                _processResults = new IThreadProcessResult[1];
                _processResults[0] = MovefileOrFolder(process);

                // Each item gets its own one-element array, so readers of earlier queue entries
                // keep that item's result even after later moves run.
                _resultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(process, _processResults));
			}
			_stopWatchMove.Stop();
		}

		private void ReportProgress()
		{
			// No report is made when WriteProgress is null.
			_destinationTransferInformation.WriteProgress?.Report(new ByteProgress(_shortFileName, _totalBytesMoved, _stopWatchMove.ElapsedMilliseconds, 0));
		}

		#endregion

	}

}
