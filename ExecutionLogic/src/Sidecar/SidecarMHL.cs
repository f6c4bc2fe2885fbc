using System;
using ExecutionLogic.Process;
using ExecutionLogging;
using IBusinessLogic.Entities.Hash;

namespace ExecutionLogic.Sidecar
{
	/// <summary>
	/// Describes a copied file for the sidecar file.
	/// </summary>
	public class SidecarMHL
	{
		/// <summary>
		/// Destination path of the copied file.
		/// </summary>
		public string FileName;

		/// <summary>
		/// Last write time (UTC) of the copied file.
		/// </summary>
		public DateTime ModificationDate;

		/// <summary>
		/// Number of bytes processed.
		/// </summary>
		public long Size;

		/// <summary>
		/// Checksums of the copied file.
		/// </summary>
		public HashValues HashValues;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="result">The successful copy result.</param>
		/// <param name="trial">Whether the checksums must be obscured.</param>
		public SidecarMHL(CopyFileResultSucces result, bool trial)
		{
			// Records the destination path, not the source, so the entry describes the copy on the
			// backup drive.
			FileName = result.Destination;
			ModificationDate = result.FileInformation.LastWriteTimeUtc;
			Size = result.BytesProcessed;
			// In trial mode the checksums are passed through ExecutionLog.ObscureChecksums instead
			// of being recorded as computed.
			HashValues = trial ? ExecutionLog.ObscureChecksums(result.HashValues) : result.HashValues;
		}
	}
}
