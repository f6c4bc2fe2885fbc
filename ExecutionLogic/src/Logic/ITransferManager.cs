using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using System;

namespace ExecutionLogic.Logic
{
	/// <summary>
	///  Delegate for TransferManager that holds the information about a process giving a fatal exception.
	/// </summary>
	public delegate void FatalExceptionOnProcessorEventHandler(object sender, int index, IProcessFailure failure);

	/// <summary>
	/// Runs a transfer to several destinations and can stop a single one by its index.
	/// </summary>
	public interface ITransferManager
	{
		/// <summary>
		///  The FatalExceptionOnProcessor event handler holds the information about a process giving a fatal exception.
		/// </summary>
		event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

		void Execute();

		/// <summary>
		/// Cancels the destination with this index; the other destinations are not passed to it.
		/// </summary>
		void Cancel(int index);
	}

}
