/*
 * Bundles the file I/O options for reading and writing: async I/O, caching, hashing and its hash
 * type, flushing, buffer size, and whether file contents and attributes are written. A full
 * constructor sets the nine shared settings, a second chains to it and also sets the two write
 * switches, and a third copies another instance.
 */
using Resources.Types;

namespace ExecutionLogic.DataModels
{
	public class FileIOParameters
	{
		/// <summary>
		/// These initialisers keep both write switches true unless the eleven-argument constructor
		/// sets them.
		/// </summary>
		public bool WriteFiles = true;

		public bool WriteFileAttributes = true;

		public bool UseAsyncIORead { get; set; }

		public bool UseAsyncIOWrite { get; set; }

		public bool UseReadCache { get; set; }

		public bool UseWriteCache { get; set; }

		public bool UseReadHashing { get; set; }

		public bool UseWriteHashing { get; set; }

		public bool FlushImmediately { get; set; }

		public int BufferSize { get; set; }

		/// <summary>
		/// True exactly when BufferSize is 0; for example 0 gives true and 4096 gives false, and a
		/// negative size also gives false.
		/// </summary>
		public bool UseDynamicBufferSize
		{
			get { return BufferSize == 0; }
		}

		public HashTypeEnum HashType { get; set; }

		public FileIOParameters(bool useAsyncIORead, bool useAsyncIOWrite, bool useReadCache, bool useWriteCache, bool flushImmediately, int bufferSize, bool useReadHashing, bool useWriteHashing, HashTypeEnum hashType)
		{
			UseAsyncIORead = useAsyncIORead;
			UseAsyncIOWrite = useAsyncIOWrite;
			UseReadCache = useReadCache;
			UseWriteCache = useWriteCache;
			FlushImmediately = flushImmediately;
			BufferSize = bufferSize;
			UseReadHashing = useReadHashing;
			UseWriteHashing = useWriteHashing;
			HashType = hashType;
		}

		public FileIOParameters(bool useAsyncIORead, bool useAsyncIOWrite, bool useReadCache, bool useWriteCache, bool flushImmediately, int bufferSize, bool useReadHashing, bool useWriteHashing, HashTypeEnum hashType, bool writeFiles, bool writeFileAttributes) : this(useAsyncIORead, useAsyncIOWrite, useReadCache, useWriteCache, flushImmediately, bufferSize, useReadHashing, useWriteHashing, hashType)
		{
			WriteFiles = writeFiles;
			WriteFileAttributes = writeFileAttributes;
		}

		/// <summary>
		/// Copies the nine shared settings only; WriteFiles and WriteFileAttributes keep their
		/// initial true whatever the source holds.
		/// </summary>
		public FileIOParameters(FileIOParameters fileIOParameters)
		{
			UseAsyncIORead = fileIOParameters.UseAsyncIORead;
			UseAsyncIOWrite = fileIOParameters.UseAsyncIOWrite;
			UseReadCache = fileIOParameters.UseReadCache;
			UseWriteCache = fileIOParameters.UseWriteCache;
			FlushImmediately = fileIOParameters.FlushImmediately;
			BufferSize = fileIOParameters.BufferSize;
			UseReadHashing = fileIOParameters.UseReadHashing;
			UseWriteHashing = fileIOParameters.UseWriteHashing;
			HashType = fileIOParameters.HashType;
		}
	}
}
