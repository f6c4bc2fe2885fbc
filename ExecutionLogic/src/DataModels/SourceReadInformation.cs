/*
 * Holds what one read pass over a source needs: its storage, the processes to handle in order, the
 * byte total, optional legacy checksums and optional read progress.
 */
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using System;
using System.Collections.Generic;

namespace ExecutionLogic.DataModels
{
	public class SourceReadInformation
	{
		public Queue<IProcess> ProcessQueue;

		public IProgress<ByteProgress>? ReadProgress;

		public long TotalBytesToProcess;

		/// <summary>
		/// If set to null, give the HashType as unknown so it will recieve hashes selected in the client.
		/// </summary>
		public List<HashTypeEnum>? LegacyChecksums;

		public IStorage Storage;

		public SourceReadInformation(Queue<IProcess> processQueue, long totalBytesToProcess, IStorage storage, List<HashTypeEnum>? legacyChecksums = null, IProgress<ByteProgress>? readProgress = null)
		{
			// Copies the queue head to tail into a new queue, so dequeuing here leaves the
			// caller's queue untouched while the IProcess items themselves are shared.
			IProcess[] localProcessArray = new IProcess[processQueue.Count];
			processQueue.CopyTo(localProcessArray, 0);
			ProcessQueue = new Queue<IProcess>(localProcessArray);

			Storage = storage;
			TotalBytesToProcess = totalBytesToProcess;
			LegacyChecksums = legacyChecksums;
			ReadProgress = readProgress;
		}
	}
}
