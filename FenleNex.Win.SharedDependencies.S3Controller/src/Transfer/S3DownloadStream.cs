using Amazon.S3;
using Amazon.S3.Model;
using log4net;
using FenleNex.Win.SharedDependencies.S3Controller.Exceptions;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.S3Controller.Transfer
{
    /// <summary>
    /// A read-only stream of an S3 object, read from start to end. The object is requested on the
    /// first read. Failed requests throw S3Exception.
    /// </summary>
    public class S3DownloadStream : Stream
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IAmazonS3 _client;
        private readonly string _bucket;
        private readonly string _key;
        private readonly CancellationToken _cancellationToken;
        private GetObjectResponse _response;
        private long _position;

        public S3DownloadStream(IAmazonS3 client, string bucket, string key, CancellationToken cancellationToken)
        {
            _client = client;
            _bucket = bucket;
            _key = key.ParseToS3Path();
            _cancellationToken = cancellationToken;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => Response.ContentLength;

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        private GetObjectResponse Response
        {
            get
            {
                if (_response == null)
                {
                    _response = Run(() => Task.Run(() => _client.GetObjectAsync(new GetObjectRequest
                    {
                        BucketName = _bucket,
                        Key = _key
                    }, _cancellationToken)).GetAwaiter().GetResult());
                }
                return _response;
            }
        }

        /// <summary>
        /// Fills the buffer as a file read does: fewer bytes than asked for only at the end of the
        /// object (the network hands the body over in smaller pieces).
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var responseStream = Response.ResponseStream;
            var bytes = Run(() => responseStream.ReadAtLeast(buffer.AsSpan(offset, count), count, throwOnEndOfStream: false));
            _position += bytes;
            return bytes;
        }

        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _response?.Dispose();
                _response = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A cancellation passes as it is; anything else is logged and thrown as S3Exception.
        /// </summary>
        private T Run<T>(Func<T> request)
        {
            try
            {
                return request();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.Error(e.GetType().Name + " occurred while downloading '" + _key + "'. Message: " + e.Message);
                throw new S3Exception("Download of '" + _key + "' from bucket '" + _bucket + "' failed: " + e.Message, e);
            }
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
