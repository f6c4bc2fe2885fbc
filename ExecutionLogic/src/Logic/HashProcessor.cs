/*
 * Hashes the blocks of one file per step as a consumer of a block synchronization, and leaves the
 * outcome in its own result slot. The thread waits for the manager to publish a step and picks the
 * hash type and expected hash from a verify process, or uses its own hash type for a file process.
 * It then counts itself in on the process synchronization. Any other process, or a known
 * unmodified hash when skipping is on, leaves the slot null. Cancellation marks this thread
 * finished, and it leaves its loop after reporting.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using log4net;
using Resources.Types;

namespace ExecutionLogic.Logic
{
    /// <summary>
    /// A block consumer that hashes each file its producer pushes through the block
    /// synchronization, and leaves the digest in its result slot. For a verify process the hash
    /// type and the expected hash come from the process, and a digest that differs from the
    /// expected one is a failure.
    /// </summary>
    public class HashProcessor : IThreadProcessor
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Cancelling this token ends the current hash with a failure and stops the thread after
        /// that step.
        /// </summary>
        public CancellationToken _cancelToken;

        private ThreadProcessSynchronization _processSynchronization;
        private ThreadBlockSynchronization _blockSynchronization;
        private HashTypeEnum _hashType;
        /// <summary>
        /// Private copy of each block, so the digest is computed outside the block lock while the
        /// producer goes on.
        /// </summary>
        private byte[] _hashBuffer;
        private bool _useDynamicBufferSize;
        /// <summary>
        /// The source re-read is left out for files whose hash is already known and unchanged; the
        /// consumer of that re-read leaves them out too.
        /// </summary>
        private bool _skipFilesWithKnownHash;
        /// <summary>
        /// Set only on cancellation. An ordinary hashing exception fails just the current file.
        /// </summary>
        private bool _fatalExceptionOrCanceled;

        public int ResultIndex { get; private set; }

        public string Name { get; private set; }

        public HashProcessor(
            int resultIndex,
            string name,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization blockSynchronization,
            CancellationToken cancelToken,
            HashTypeEnum hashType,
            bool useDynamicBufferSize,
            bool skipFilesWithKnownHash)
        {
            ResultIndex = resultIndex;
            Name = name;
            _processSynchronization = processSynchronization;
            _blockSynchronization = blockSynchronization;
            _cancelToken = cancelToken;
            _hashType = hashType;
            _useDynamicBufferSize = useDynamicBufferSize;
            _skipFilesWithKnownHash = skipFilesWithKnownHash;
            // Sized from the block buffer at construction. With dynamic buffer size it is replaced
            // whenever the block buffer length changes.
            _hashBuffer = new byte[blockSynchronization.OverlapBuffer.Length];
        }

        public void Execute()
        {
            // Counts the steps this thread has handled. A step is new when the manager's
            // ProcessIndex differs from it.
            var processIndex = 0;

            while (!_processSynchronization.FinishedProcessing && !_fatalExceptionOrCanceled)
            {
                lock (_processSynchronization)
                {
                    while (_processSynchronization.ProcessIndex == processIndex)
                    {
                        Monitor.Wait(_processSynchronization);
                    }

                    processIndex++;
                }

                // The process is read after the lock is released. The manager changes it only
                // after every counted thread has reported for this step.
                var process = _processSynchronization.Process;
                IThreadProcessResult result = null;

                if (process is ProcessVerify processVerify)
                {
                    result = HashSingleFile(processVerify.HashType, processVerify.ExpectedHash);
                }
                else if (process is ProcessFile processFile
                    && !(_skipFilesWithKnownHash && !string.IsNullOrEmpty(processFile.Hash) && !processFile.Modified))
                {
                    result = HashSingleFile(_hashType, null);
                }

                // Written before the count below is raised under the lock, which the manager waits
                // on before it copies the slots.
                _processSynchronization.ThreadProcessResults[ResultIndex] = result;

                lock (_processSynchronization)
                {
                    if (_fatalExceptionOrCanceled)
                    {
                        // Cancellation is counted as a consumer failure for this step before the
                        // thread leaves its loop.
                        _processSynchronization.FatalExceptionOnConsumerCount++;
                    }

                    // Counted once per step, even when no hash was made, so the manager's wait for
                    // all threads can end.
                    _processSynchronization.ProcessedByConsumerCount++;
                    Monitor.PulseAll(_processSynchronization);
                }
            }
        }

        /// <summary>
        /// Takes the blocks of one file until its last block and digests them.
        /// </summary>
        private IThreadProcessResult HashSingleFile(HashTypeEnum hashType, string expectedHash)
        {
            HashAlgorithm algorithm = null;
            long blockIndex = 0;

            try
            {
                algorithm = IOLogic.GetHashAlgoritm(hashType);
                var lastBlock = false;

                while (!lastBlock)
                {
                    int bytes;

                    Monitor.Enter(_blockSynchronization);
                    try
                    {
                        // BlockIndex 0 means the producer has not published a block of this file
                        // yet. An equal index means this thread has already taken the current
                        // block. Example: after block 3 it waits until BlockIndex becomes 4.
                        while ((_blockSynchronization.BlockIndex == 0 || blockIndex == _blockSynchronization.BlockIndex) &&
                               !_blockSynchronization.ProducerFailed && !_cancelToken.IsCancellationRequested)
                        {
                            Monitor.Wait(_blockSynchronization);
                        }

                        // Thrown while the block lock is held. The finally below releases the lock
                        // before the outer catch turns it into a failure.
                        _cancelToken.ThrowIfCancellationRequested();

                        // A failed producer ends the file: what was hashed so far is worthless.
                        if (_blockSynchronization.ProducerFailed)
                        {
                            return new HashProcessFailure { Message = "error on producer", ExpectedHash = expectedHash };
                        }

                        // The producer may reuse the buffer once every consumer has counted itself
                        // in. The bytes are therefore copied before the count is raised.
                        bytes = _blockSynchronization.BytesInOverlapBuffer;
                        if (_useDynamicBufferSize && _hashBuffer.Length != _blockSynchronization.OverlapBuffer.Length)
                        {
                            _hashBuffer = new byte[_blockSynchronization.OverlapBuffer.Length];
                        }
                        Buffer.BlockCopy(_blockSynchronization.OverlapBuffer, 0, _hashBuffer, 0, bytes);
                        lastBlock = _blockSynchronization.LastBlock;
                        blockIndex = _blockSynchronization.BlockIndex;

                        _blockSynchronization.ProcessedByConsumerCount++;
                        Monitor.PulseAll(_blockSynchronization);
                    }
                    finally
                    {
                        Monitor.Exit(_blockSynchronization);
                    }

                    if (bytes > 0)
                    {
                        // Empty blocks add nothing, but the last one still ends the loop.
                        IOLogic.CalculateHash(algorithm, _hashBuffer, bytes, false);
                    }
                }

                // Called once after the last block with zero bytes and true, before the digest is
                // read.
                IOLogic.CalculateHash(algorithm, _hashBuffer, 0, true);
                var hash = algorithm == null ? string.Empty : IOLogic.DigestHash(algorithm, hashType);

                // No expected hash means no check. The comparison ignores case, so "AB12" matches
                // "ab12".
                if (!string.IsNullOrEmpty(expectedHash) && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    return new HashProcessFailure { Hash = hash, ExpectedHash = expectedHash, Message = "Hash mismatch" };
                }

                return new HashProcessSucces { Hash = hash, ExpectedHash = expectedHash };
            }
            catch (OperationCanceledException operationCanceled)
            {
                // Marks the thread as cancelled so Execute counts a consumer failure and stops
                // after this step.
                _fatalExceptionOrCanceled = true;
                return new HashProcessFailure { Message = operationCanceled.Message, Exception = operationCanceled, ExpectedHash = expectedHash };
            }
            catch (Exception exception)
            {
                _logger.Debug($"Exception occured in {Name}: {exception.Message}");
                return new HashProcessFailure { Message = exception.Message, Exception = exception, ExpectedHash = expectedHash };
            }
            finally
            {
                algorithm?.Dispose();
            }
        }
    }
}
