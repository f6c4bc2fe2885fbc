using System;

namespace FenleNex.Win.SharedDependencies.S3Controller.Exceptions
{
    /// <summary>
    /// A failed S3 request while reading or writing an object through the S3 streams. The SDK's
    /// exception is kept as InnerException.
    /// </summary>
    public class S3Exception : Exception
    {
        public S3Exception(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
