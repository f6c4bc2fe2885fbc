/*
 * Buffers written bytes and, once a buffer reaches the part size, swaps in a fresh buffer and
 * sends the full one as the next numbered part of a multipart upload started on demand. Write,
 * UploadBufferedPart and Dispose share the buffer, the upload id, the part counter and the list of
 * part tasks, all on the writer's thread; only the part uploads run on pool threads. The upload
 * must be started before its first part, and every part must finish before the upload is
 * completed. Dispose is the single point that finishes the object, or aborts a started upload on
 * failure.
 */
using Amazon.S3;
using Amazon.S3.Model;
using log4net;
using FenleNex.Win.SharedDependencies.S3Controller.Exceptions;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.S3Controller.Transfer
{
    /// <summary>
    /// A write-only stream to an S3 object. Written data is cut into parts of the part size, which
    /// are uploaded as a multipart upload, up to "concurrency" parts at once. An object smaller than
    /// one part is sent with a single PUT when the stream is closed. Closing completes the upload;
    /// the file information goes into the object's metadata. Failed requests throw S3Exception.
    /// </summary>
    public class S3UploadStream : Stream
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IAmazonS3 _client;
        private readonly string _bucket;
        private readonly string _key;
        private readonly IFileInformation _fileInformation;
        private readonly CancellationToken _cancellationToken;
        private readonly long _partSize;
        /// <summary>
        /// Caps how many parts are in flight; each part takes a slot before it starts and gives it
        /// back when its request ends.
        /// </summary>
        private readonly SemaphoreSlim _concurrency;
        /// <summary>
        /// Kept in the order the parts were started, which is ascending part number, so the ETags
        /// from Task.WhenAll come out in the order that CompleteMultipartUpload takes.
        /// </summary>
        private readonly List<Task<PartETag>> _parts = new List<Task<PartETag>>();
        /// <summary>
        /// Holds at most one part's worth of bytes; it is replaced by a new stream each time a part
        /// goes out.
        /// </summary>
        private MemoryStream _buffer = new MemoryStream();
        private string _uploadId;
        /// <summary>
        /// Numbers the parts 1, 2, 3 and so on; it is raised before each part is handed off.
        /// </summary>
        private int _partNumber;
        private long _length;
        private bool _closed;

        public S3UploadStream(IAmazonS3 client, string bucket, string key, IFileInformation fileInformation, CancellationToken cancellationToken, int concurrency, long partSize)
        {
            _client = client;
            _bucket = bucket;
            _key = key.ParseToS3Path();
            _fileInformation = fileInformation;
            _cancellationToken = cancellationToken;
            _partSize = partSize;
            // A concurrency of 0 or below still allows one part at a time.
            _concurrency = new SemaphoreSlim(Math.Max(1, concurrency));
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_closed;
        public override long Length => _length;

        public override long Position
        {
            get => _length;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Takes only what fits in the current part: with part size 8, 5 bytes buffered and
                // 10 written, 3 bytes go in and fill the part, which is sent, and the other 7
                // start the next part.
                var bytes = (int)Math.Min(count, _partSize - _buffer.Length);
                _buffer.Write(buffer, offset, bytes);
                offset += bytes;
                count -= bytes;
                _length += bytes;

                if (_buffer.Length == _partSize)
                {
                    UploadBufferedPart();
                }
            }
        }

        /// <summary>
        /// Parts go out as they fill; the last one goes out on Close.
        /// </summary>
        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                // Set first, so a second Dispose, or one after a failure, does not try to finish
                // the object again.
                _closed = true;
                try
                {
                    // No part was ever full, so the whole object, possibly empty, is in the buffer
                    // and goes out as one PUT with its metadata.
                    if (_uploadId == null)
                    {
                        _buffer.Position = 0;
                        var request = new PutObjectRequest
                        {
                            BucketName = _bucket,
                            Key = _key,
                            InputStream = _buffer
                        };
                        request.Metadata.AddFileInformation(_fileInformation);
                        Run(() => _client.PutObjectAsync(request, _cancellationToken));
                    }
                    else
                    {
                        // An upload that ends exactly on a part boundary has nothing left over and
                        // sends no extra empty part.
                        if (_buffer.Length > 0)
                        {
                            UploadBufferedPart();
                        }

                        // Waits for every part; a part that failed makes the upload fail here,
                        // before it is completed.
                        var partETags = Run(() => Task.WhenAll(_parts)).ToList();
                        Run(() => _client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
                        {
                            BucketName = _bucket,
                            Key = _key,
                            UploadId = _uploadId,
                            PartETags = partETags
                        }, _cancellationToken));
                    }
                }
                catch
                {
                    // The upload is aborted before the exception is rethrown, so a failure leaves
                    // no unfinished multipart upload behind.
                    AbortUpload();
                    throw;
                }
                finally
                {
                    // The buffer and the semaphore are released whether finishing succeeded or
                    // failed.
                    _buffer.Dispose();
                    _concurrency.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts the multipart upload on the first full part, then hands the buffer to a pool
        /// thread. Waits while "concurrency" parts are on their way, and throws the failure of a
        /// part that has already failed.
        /// </summary>
        private void UploadBufferedPart()
        {
            // An upload that already failed stops here, on the next full part, rather than at
            // Close; Run rethrows the failed task's exception as S3Exception, or passes a
            // cancellation on as it is.
            var failedPart = _parts.FirstOrDefault(part => part.IsFaulted || part.IsCanceled);
            if (failedPart != null)
            {
                Run(() => failedPart);
            }

            // The metadata goes on the initiate request, which is where a multipart upload gets
            // its user metadata.
            if (_uploadId == null)
            {
                var request = new InitiateMultipartUploadRequest
                {
                    BucketName = _bucket,
                    Key = _key
                };
                request.Metadata.AddFileInformation(_fileInformation);
                _uploadId = Run(() => _client.InitiateMultipartUploadAsync(request, _cancellationToken)).UploadId;
            }

            var partNumber = ++_partNumber;
            // The full buffer is handed to the part task, which then owns and disposes it; Write
            // goes on into the new one.
            var data = _buffer;
            _buffer = new MemoryStream();
            data.Position = 0;

            // Blocks the writer while all slots are taken, which limits buffered memory to about
            // concurrency plus one parts.
            _concurrency.Wait(_cancellationToken);
            _parts.Add(Task.Run(async () =>
            {
                try
                {
                    var response = await _client.UploadPartAsync(new UploadPartRequest
                    {
                        BucketName = _bucket,
                        Key = _key,
                        UploadId = _uploadId,
                        PartNumber = partNumber,
                        PartSize = data.Length,
                        InputStream = data
                    }, _cancellationToken).ConfigureAwait(false);

                    return new PartETag(partNumber, response.ETag);
                }
                finally
                {
                    // The slot is released even when the part fails, so a waiting writer is not
                    // left blocked.
                    data.Dispose();
                    _concurrency.Release();
                }
            }));
        }

        private void AbortUpload()
        {
            if (_uploadId == null)
            {
                return;
            }

            try
            {
                // No cancellation token is passed, so the abort is still sent after the transfer
                // was cancelled.
                Task.Run(() => _client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                {
                    BucketName = _bucket,
                    Key = _key,
                    UploadId = _uploadId
                })).Wait();
            }
            catch (Exception e)
            {
                // A failed abort is only logged, so the exception that caused it is the one the
                // caller sees.
                _logger.Error("Failed to abort the upload of '" + _key + "'. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Runs the request on a pool thread and waits for it. A cancellation passes as it is;
        /// anything else is logged and thrown as S3Exception.
        /// </summary>
        private T Run<T>(Func<Task<T>> request)
        {
            try
            {
                // Blocks the caller until the request finishes; running it on a pool thread keeps
                // the wait off the caller's synchronization context.
                return Task.Run(request).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.Error(e.GetType().Name + " occurred while uploading '" + _key + "'. Message: " + e.Message);
                throw new S3Exception("Upload of '" + _key + "' to bucket '" + _bucket + "' failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// Read, Seek and SetLength are refused, as CanRead and CanSeek report.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
