/*
 * Holds what one destination of a transfer needs to be written and verified: its storage, a
 * process list keyed by long, the byte total and transfer limit, and separate progress sinks for
 * writing and for verifying. All fields are public and set by the constructor, which stores the
 * given references as they are.
 */
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using System;
using System.Collections.Generic;

namespace ExecutionLogic.DataModels
{
	public class DestinationTransferInformation
	{
		public int Index;

		public Dictionary<long, string> ProcessList;

		public IProgress<ByteProgress> WriteProgress;

		public IProgress<ByteProgress> VerificationProgress;

		public long TotalBytesToProcess;

		public long TransferLimit;

		public bool CheckForFilesPaths;

		/// <summary>
		/// If set to null, give the HashType as unknown so it will recieve hashes selected in the client.
		/// </summary>
		public List<HashTypeEnum>? LegacyChecksums;

		public IStorage Storage;

		/// <summary>
		/// Optional arguments default to no legacy checksums (so client-selected hashes apply),
		/// Index 0 and CheckForFilesPaths false.
		/// </summary>
		public DestinationTransferInformation(Dictionary<long, string> processList, long totalBytesToProcess, long transferLimit, IStorage storage, IProgress<ByteProgress> writeProgress, IProgress<ByteProgress> verificationProgress, List<HashTypeEnum>? legacyChecksums = null, int index = 0, bool checkForFilesPaths = false)
		{
			ProcessList = processList;
			TotalBytesToProcess = totalBytesToProcess;
			TransferLimit = transferLimit;
			WriteProgress = writeProgress;
			VerificationProgress = verificationProgress;
			Storage = storage;
			LegacyChecksums = legacyChecksums;
			Index = index;
			CheckForFilesPaths = checkForFilesPaths;
		}
	}
}
