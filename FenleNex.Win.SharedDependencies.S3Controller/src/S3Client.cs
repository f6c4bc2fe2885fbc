using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using log4net;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.S3Controller.Indexing;
using FenleNex.Win.SharedDependencies.S3Controller.Transfer;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.S3Controller.Client
{
    /// <summary>
    /// Amazon UnixFileInformation request error status codes
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// No error
        /// </summary>
        OK,
        /// <summary>
        /// The UnixFileInformation request exceeded the set timeout time
        /// </summary>
        TIMEOUT,
        /// <summary>
        /// The bucket with the specified name does not exist
        /// </summary>
        BUCKET_DOES_NOT_EXIST,
        /// <summary>
        /// The specified Accesskey is incorrect
        /// </summary>
        WRONG_ACCESSKEY,
        /// <summary>
        /// The specified Secretkey is incorrect
        /// </summary>
        WRONG_SECRETKEY,
        /// <summary>
        /// The specified Accesskey is missing READ permission to the bucket
        /// </summary>
        NO_READ_PERMISSION,
        /// <summary>
        /// The specified Accesskey is missing WRITE permission to the bucket
        /// </summary>
        NO_WRITE_PERMISSION,
        /// <summary>
        /// The specified Accesskey is missing READ and WRITE permission to the bucket
        /// </summary>
        NO_READ_WRITE_PERMISSION,
        /// <summary>
        /// Unable to obtain bucket permissions for unknown reason
        /// </summary>
        UNKNOWN_ERROR,
        /// <summary>
        /// The specified Accesskey is missing READ and WRITE permission to the bucket, but was able to pan the bucket normally.
        /// </summary>
        NO_READ_WRITE_PERMISSION_BROWSING_SUCCEEDED
    }

    /// <summary>
    /// The S3Client class is used to handle S3 requests from the Amazon Web Service (AWS)
    /// Clients created based on this client can perform operations on buckets connected to the specified endpoint
    /// </summary>
    internal class S3Client : IS3Client
    {
        /// <summary>
        /// Loggers are named after the declaring type, so entries from this client can be filtered
        /// separately from the SDK's own "Amazon" logger.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Page size for directory listings; 1000 is the most keys S3 returns in one ListObjectsV2
        /// call, so larger folders need several round trips.
        /// </summary>
        private const int _numberOfKeys = 1000;
        /// <summary>
        /// S3 has no real folders; listing with this delimiter groups keys below the next "/" into
        /// CommonPrefixes, which stand in for subdirectories.
        /// </summary>
        private const string _delimiter = "/";
        private readonly IAmazonS3 _amazonS3Client;

        /// <summary>
        /// The URL to an Amazon S3 compatible storage
        /// </summary>
        public string Endpoint { get; }
        /// <summary>
        /// The bucket which the client input and output streams and requests operate on
        /// </summary>
        public string Bucket { get; }
        /// <summary>
        /// The AccessKey to the AWS bucket
        /// </summary>
        public string AccessKey { get; }
        /// <summary>
        /// The SecretKey to the AWS bucket
        /// </summary>
        public string SecretKey { get; }
        /// <summary>
        /// The AWS region
        /// </summary>
        public string RegionKey { get; }
        /// <summary>
        /// True if Amazon S3 path style should be used
        /// </summary>
        public bool UsePathStyle { get; }

        /// <summary>
        /// The S3Client class is used to handle S3 requests from the Amazon Web Service (AWS)
        /// Clients created based on this client can perform operations on buckets connected to the specified endpoint
        /// </summary>
        /// <param name="endpoint">The URL to an Amazon S3 compatible storage</param>
        /// <param name="bucket">The bucket which the client input and output streams and requests operate on</param>
        /// <param name="accessKey">The AccessKey to the AWS bucket</param>
        /// <param name="secretKey">The SecretKey to the AWS bucket</param>
        /// <param name="usePathStyle">True if Amazon S3 path style should be used</param>
        /// <param name="regionKey">The AWS region</param>
        public S3Client(string endpoint, string bucket, string accessKey, string secretKey, bool usePathStyle = false, string regionKey = null)
        {
            //Request calls to service endpoints from .NET applications shouldn't use protocols lower than HTTPS
            //https://github.com/aws/aws-sdk-net/issues/1324
            endpoint = endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? endpoint : (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? endpoint : "https://" + endpoint);
            Endpoint = endpoint;
            Bucket = bucket;
            AccessKey = accessKey;
            SecretKey = secretKey;
            RegionKey = regionKey;
            UsePathStyle = usePathStyle;

            // A region key selects the AWS configuration; without one the endpoint is treated as a
            // generic S3-compatible service and only the path-style flag applies.
            if (RegionKey != null) //AmazonS3
            {
                // Accelerate is switched on for every AWS bucket, so requests go to the transfer
                // acceleration endpoint; buckets without acceleration enabled may reject them.
                // UsePathStyle is ignored on this branch.
                _amazonS3Client = new AmazonS3Client(accessKey, secretKey, new AmazonS3Config
                {
                    ServiceURL = endpoint, //AmazonS3Config does not automatically set the ServiceURL
                    UseAccelerateEndpoint = true,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(RegionKey),
                    RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED
                });
            }
            else //S3 API-compatible storage such as minio, wasabi, ceph, ...
            {
                // Path-style addressing puts the bucket in the URL path rather than the host name,
                // which many self-hosted services need because they have no per-bucket DNS names.
                _amazonS3Client = new AmazonS3Client(accessKey, secretKey, new AmazonS3Config
                {
                    ServiceURL = endpoint,
                    ForcePathStyle = usePathStyle,
                    //If using a cloud provider with a region agnostic configureation that exists. Checksums will cause issues.
                    RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED
                });
            }
        }

        /// <summary>
        /// Check connection with existing s3 client.
        /// The function uses a HEAD and a GET BucketACL request to determine the status of the client.
        /// </summary>
        /// <returns>A CheckConnectionStatus based on the result of the connection.</returns>
        public ConnectionStatus CheckConnection()
        {
            try
            {
                // A TIMEOUT here means no HTTP response arrived within five seconds; S3
                // credentials are not checked at this point.
                if (!EndpointExists()) return ConnectionStatus.TIMEOUT;

                // On success the ACL result decides the status; any failure falls to the handlers
                // below, which mostly retry with a plain listing.
                return GetBucketACL();
            }
            catch (AggregateException aException)
            {
                // Task.Run(...).Result wraps SDK failures in an AggregateException, so the real
                // error has to be read from InnerException.
                if (aException.InnerException != null)
                {
                    _logger.Error(aException.InnerException.GetType().Name + " occurred in GetBucketACL. Message: " + aException.InnerException.Message);
                }

                if (aException.InnerException is AmazonS3Exception amazonException)
                {
                    switch (amazonException.ErrorCode)
                    {
                        // These error codes map directly to a clear cause. Every other code,
                        // AccessDenied included, may just mean the key cannot read ACLs, so
                        // listing is tried instead.
                        case "NoSuchBucket":
                            return ConnectionStatus.BUCKET_DOES_NOT_EXIST;
                        case "InvalidAccessKeyId":
                            return ConnectionStatus.WRONG_ACCESSKEY;
                        case "SignatureDoesNotMatch":
                            return ConnectionStatus.WRONG_SECRETKEY;
                        case "AccessDenied":
                        default:
                            return TryBrowsingBucket();
                    }
                }
                
                // A non-S3 inner exception, such as a network failure, also falls back to a
                // listing attempt instead of failing outright.
                return TryBrowsingBucket();
            }
            catch(Exception e)
            {
                _logger.Error("Exception occurred in GetBucketACL. Message: " + e.Message);
                // Exceptions thrown without wrapping, for example from EndpointExists creating the
                // request, get the same listing fallback.
                return TryBrowsingBucket();
            }
        }

        /// <summary>
        /// Check if the initialized endpoint exists. 
        /// Using HTTP HEAD request
        /// </summary>
        /// <returns>True if the bucket exists</returns>
        private bool EndpointExists()
        {
            // Only reachability is checked. Any HTTP status, even 403 or 404, counts as existing,
            // because SendAsync does not throw for error status codes.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // The token source is never disposed; its timer keeps running until the five
                    // seconds pass, even when the call finishes sooner.
                    CancellationToken cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, Endpoint);
                    // A timeout surfaces as a TaskCanceledException inside the AggregateException
                    // and ends in the false result below.
                    _ = Task.Run(() => client.SendAsync(request, cancellationToken)).Result;

                    return true; //If no timeout or other exception
                }
                catch (AggregateException aException)
                {
                    if (aException.InnerException != null)
                    {
                        _logger.Error(aException.InnerException.GetType().Name + " occurred in EndpointExists. Message: " + aException.InnerException.Message);
                    }
                }
                // Exceptions other than AggregateException are not caught here and reach
                // CheckConnection's general handler.
                return false;
            }
        }

        /// <summary>
        /// Get the ACL of the initialized bucket
        /// </summary>
        /// <returns>A ConnectionStatus based on the result of the connection</returns>
        private ConnectionStatus GetBucketACL()
        {
            // Reading the ACL needs READ_ACP. Keys that may list and write but not read ACLs fail
            // here and are judged by TryBrowsingBucket.
            GetACLResponse getACLResponse = Task.Run(() => _amazonS3Client.GetACLAsync(Bucket)).Result;

            // Grants to any grantee are counted, not only the caller's own, so a grant held by
            // another account can make this true.
            bool authorizedRead = getACLResponse.AccessControlList.Grants.Any(grant => grant.Permission == S3Permission.READ || grant.Permission == S3Permission.FULL_CONTROL);
            bool authorizedWrite = getACLResponse.AccessControlList.Grants.Any(grant => grant.Permission == S3Permission.WRITE || grant.Permission == S3Permission.FULL_CONTROL);

            // FULL_CONTROL counts as both READ and WRITE, so one such grant alone gives OK.
            if (authorizedRead && authorizedWrite)
            {
                return ConnectionStatus.OK;
            }
            else if (!authorizedRead && !authorizedWrite) //No READ or WRITE permission on the bucket, but the bucket can be PAN
            {
                // With neither grant, a working listing separates "has some access" from "has
                // none".
                if(TryBrowsingBucket() != ConnectionStatus.OK)
                {
                    return ConnectionStatus.NO_READ_WRITE_PERMISSION;
                }
                return ConnectionStatus.NO_READ_WRITE_PERMISSION_BROWSING_SUCCEEDED;
            }
            else if (!authorizedRead)
            {
                return ConnectionStatus.NO_READ_PERMISSION;
            }
            else //!authorizedWrite
            {
                return ConnectionStatus.NO_WRITE_PERMISSION;
            }

            #region Permissions
            //READ: Allows grantee to list the objects in the bucket.
            //WRITE: Allows grantee to create, overwrite, and delete any object in the bucket.
            //READ_ACP: Allows grantee to read the bucket ACL.
            //WRITE_ACP: Allows grantee to write the ACL for the applicable bucket.
            //FULL_CONTROL: Allows grantee the READ, WRITE, READ_ACP, and WRITE_ACP permissions on the bucket.
            #endregion
        }

        /// <summary>
        /// Attempts to list objects from root.
        /// </summary>
        /// <returns></returns>
        private ConnectionStatus TryBrowsingBucket()
        {
            try
            {
                // One key is enough to show that listing is allowed, so the call stays cheap on
                // large buckets.
                var request = new ListObjectsV2Request
                {
                    BucketName = Bucket,
                    MaxKeys = 1,
                    Delimiter = "/"
                };

                var response = Task.Run(() => _amazonS3Client.ListObjectsV2Async(request)).Result;

                // Any 2xx status counts as success, even when the bucket is empty and the response
                // holds no objects.
                return (int)response.HttpStatusCode >= 200 && (int)response.HttpStatusCode <= 299
        ? ConnectionStatus.OK
        : ConnectionStatus.UNKNOWN_ERROR;
            }
            catch (AggregateException aException)
            {
                if (aException.InnerException != null)
                {
                    _logger.Error(aException.InnerException.GetType().Name + " occurred in TryBrowsingBucket. Message: " + aException.Message);
                }

                if (aException.InnerException is AmazonS3Exception amazonException)
                {
                    // AccessDenied is reported as BUCKET_DOES_NOT_EXIST on purpose, because some
                    // services answer 403 with either code for the same case.
                    return amazonException.ErrorCode switch
                    {
                        //S3 returns NoSuchBucket even for lack of permissions in some cases?
                        //ListObjects{V2} 
                        //Status code: 403, Error code: NoSuchBucket || 
                        //Status code: 403, Error code: AccessDenied
                        "AccessDenied" or "NoSuchBucket" => ConnectionStatus.BUCKET_DOES_NOT_EXIST,
                        _ => ConnectionStatus.UNKNOWN_ERROR
                    };
                }
                return ConnectionStatus.UNKNOWN_ERROR;
            }
            catch (Exception e)
            {
                _logger.Error("Exception occurred in TryBrowsingBucket. Message: " + e.Message);
                return ConnectionStatus.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Get the content of a directory on the initialized S3 Bucket.
        /// </summary>
        /// <param name="directory">The directory to get the content of</param>
        /// <param name="files">The content files of the directory</param>
        /// <param name="directories">The content directories of the directory</param>
        /// <param name="invalidFiles">The content invalid files of the directory</param>
        /// <param name="invalidDirectories">The content invalid directories of the directory</param>
        /// <param name="errorMessage">The error message which occurred when obtaining the content from the S3 client</param>
        /// <param name="sortDirectories">True if the directories should be sorted by name</param>
        /// <param name="searchPattern">The search pattern of the content</param>
        /// <returns>True if successfull</returns>
        public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortDirectories = false, string searchPattern = null)
        {
            // The out values are set first so every exit path leaves them defined. invalidFiles
            // and invalidDirectories stay null and sortDirectories is ignored.
            files = null;
            directories = null;
            invalidFiles = null;
            invalidDirectories = null;
            errorMessage = null;

            try
            {
                // The prefix ends in "/", so only direct children are listed; deeper keys are
                // folded into CommonPrefixes by the delimiter.
                var request = new ListObjectsV2Request
                {
                    BucketName = Bucket,
                    MaxKeys = _numberOfKeys,
                    Prefix = directory.ParseToS3Path(true),
                    Delimiter = _delimiter
                };

                ListObjectsV2Response response;
                List<string> foundFiles = new List<string>();
                List<string> foundDirs = new List<string>();

                do
                {
                    // Each page reuses the same request object; setting ContinuationToken moves it
                    // to the next page. Example: 2500 keys take three calls of 1000, 1000 and 500.
                    response = Task.Run(() => _amazonS3Client.ListObjectsV2Async(request)).Result;

                    // S3Objects can include the folder's own placeholder key, ending in "/", when
                    // one exists, so it may show up among the files.
                    if (response.S3Objects != null) foundFiles.AddRange(response.S3Objects.Select(s3obj => s3obj.Key.ParseToWindowsPath(false)).ToList());

                    if (response.CommonPrefixes != null) foundDirs.AddRange(response.CommonPrefixes.Select(cpf => cpf.ParseToWindowsPath(isDirectory: true)));

                    // Null on the last page, which is harmless because the loop ends on the same
                    // response.
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated == true); //IsTruncated shows if there are more than equal request.MaxKeys

                // Get based on the search pattern.
                if (searchPattern != null)
                {
                    // Matching runs on the converted Windows-style paths, not on bare names, so
                    // patterns are tested against the full path string.
                    var regEx = searchPattern.ToRegex();
                    foundFiles = foundFiles.Where(file => Regex.IsMatch(file, regEx, RegexOptions.IgnoreCase)).ToList();
                    foundDirs = foundDirs.Where(dir => Regex.IsMatch(dir, regEx, RegexOptions.IgnoreCase)).ToList();
                }

                files = foundFiles.ToArray();
                directories = foundDirs.ToArray();

                return true;
            }
            catch (AmazonS3Exception aex)
            {
                // Errors thrown synchronously keep their type, but failures from .Result arrive as
                // AggregateException and are handled by the general catch below.
                errorMessage = aex.Message;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Get a UnixFileInformation object based on the key of an S3 object
        /// </summary>
        /// <param name="path">The key of the S3 object</param>
        /// <returns>A UnixFileInformation object based on the key of an S3 object</returns>
        public IFileInformation GetFileInformation(string path)
        {
            try
            {
                var request = new GetObjectMetadataRequest
                {
                    BucketName = Bucket,
                    Key = path.ParseToS3Path()
                };

                var response = Task.Run(() => _amazonS3Client.GetObjectMetadataAsync(request)).Result;

                // ContentLength is passed separately because object size is not part of the user
                // metadata dictionary.
                return response.Metadata.ParseToIFileInformation(path.ParseToWindowsPath(false), response.ContentLength);
            }
            catch (AggregateException aException)
            {
                // A 404 only means the object is missing, which callers see as a null result, so
                // it is not logged as an error.
                if (!(aException.InnerException is AmazonS3Exception amazonException && amazonException.StatusCode == HttpStatusCode.NotFound) && aException.InnerException != null)
                {
                    _logger.Error("Exception occurred in GetFileInformation. Message: " + aException.InnerException.Message);
                }
            }
            catch (AmazonS3Exception aex)
            {
                _logger.Error("S3 error occurred in GetFileInformation. Message: " + aex.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception occurred in GetFileInformation. Message: " + e.Message);
            }
            // Null stands for both "does not exist" and "could not be read"; callers cannot tell
            // the two apart.
            return null;
        }

        /// <summary>
        /// Get a UnixDirectoryInformation object based on the key of an S3 object
        /// </summary>
        /// <param name="path">The key of the S3 object</param>
        /// <returns>A UnixDirectoryInformation object based on the key of an S3 object</returns>
        public IDirectoryInformation GetDirectoryInformation(string path)
        {
            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = Bucket,
                    MaxKeys = 1,
                    Prefix = path.ParseToS3Path(isDirectory: true),
                    Delimiter = _delimiter
                };

                var response = Task.Run(() => _amazonS3Client.ListObjectsV2Async(request)).Result;

                // A directory exists if anything lies below its prefix, whether an object or a
                // sub-prefix; an empty result gives Exists = false, not null.
                return new S3DirectoryInformation(path.ParseToWindowsPath(isDirectory: true)) { Exists = response.S3Objects?.Count > 0 || response.CommonPrefixes?.Count > 0 };
            }
            catch (AmazonS3Exception aex)
            {
                // AmazonS3Exception is unlikely to arrive unwrapped from .Result; most failures
                // end in the general catch below.
                _logger.Error("S3 error occurred in GetDirectoryInformation. Message: " + aex.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception occurred in GetDirectoryInformation. Message: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Get the content of an S3 directory.
        /// This function retrieves a list of both directories and files indexed by the S3 client.
        /// </summary>
        /// <param name="directory">The directory to retrieve the contents of</param>
        /// <returns>A tuple containing a list of directories and files contained within the directory given as an input parameter.</returns>
        public async Task<Tuple<IList<IIndexDirectory>, IList<IIndexFile>>> GetS3DirectoryContentAsync(IIndexDirectory directory)
        {
            // The tuple is created up front, so on failure the caller gets whatever was collected
            // before the error, not an exception.
            Tuple<IList<IIndexDirectory>, IList<IIndexFile>> contents = new Tuple<IList<IIndexDirectory>, IList<IIndexFile>>(new List<IIndexDirectory>(), new List<IIndexFile>());

            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = Bucket,
                    MaxKeys = _numberOfKeys,
                    Prefix = directory.FullPath.ParseToS3Path(true),
                    Delimiter = _delimiter
                };

                ListObjectsV2Response response;

                do
                {
                    // Awaited directly, so exceptions stay unwrapped and the AmazonS3Exception
                    // handler can catch them.
                    response = await _amazonS3Client.ListObjectsV2Async(request);

                    if (response.CommonPrefixes != null) foreach (var commonPrefix in response.CommonPrefixes)
                        {
                            // Each child holds this client and its parent, so it can list its own
                            // contents later.
                            contents.Item1.Add(new S3Directory(commonPrefix.ParseToWindowsPath(isDirectory: true), directory, this));
                        }

                    if (response.S3Objects != null) foreach (var s3obj in response.S3Objects)
                        {
                            contents.Item2.Add(new S3File(s3obj.Key.ParseToWindowsPath(isDirectory: false), directory, this));
                        }

                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated == true); //IsTruncated shows if there are more than equal request.MaxKeys
            }
            catch (AmazonS3Exception aex)
            {
                _logger.Error("S3 error occurred. Exception: " + aex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error("Exception: " + ex.Message);
            }

            // A partial listing after a mid-loop failure looks the same as a complete one to the
            // caller; it is only logged.
            return contents;
        }

        /// <summary>
        /// Gets the output stream of an existing or non-existing S3 object.
        /// </summary>
        /// <param name="keyName">The key of an existing or non-existing S3 object</param>
        /// <param name="cancellationToken">The CancellationToken which determines if the operation should be cancelled</param>
        /// <param name="concurrency">The amount of threads that will upload the stream concurrently</param>
        /// <param name="multipartSize">The size of the buffer</param>
        /// <returns>The output stream of an existing or non-existing S3 object</returns>
        public S3UploadStream GetOutputStream(string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default, int concurrency = 10, long multipartSize = 5242880)
        {
            // The default part size of 5242880 bytes equals 5 MiB, the S3 minimum for every
            // multipart part except the last.
            return new S3UploadStream(_amazonS3Client, Bucket, keyName, fileInformation, cancellationToken, concurrency, multipartSize);
        }

        /// <summary>
        /// Gets the input stream of an existing S3 object.
        /// </summary>
        /// <param name="keyName">The key of an existing S3 object</param>
        /// <param name="cancellationToken">The CancellationToken which determines if the operation should be cancelled</param>
        /// <returns>The input stream of an existing S3 object</returns>
        public S3DownloadStream GetInputStream(string keyName, CancellationToken cancellationToken = default)
        {
            return new S3DownloadStream(_amazonS3Client, Bucket, keyName, cancellationToken);
        }

        /// <summary>
        /// Uploads the source file and stores it on the S3 bucket under the input "keyName" with the individual properties as metadata
        /// </summary>
        /// <param name="source">The file path to the file that should be uploaded</param>
        /// <param name="keyName">The destination name of the file on the S3 bucket</param>
        /// <param name="fileInformation">The properties of the file that should be uploaded and stored as metadata of the file</param>
        /// <param name="cancellationToken">The cancellation token that determines if the upload should be cancelled</param>
        /// <returns>True if successfull upload</returns>
        public async Task<bool> UploadFile(string source, string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default)
        {
            try
            {
                Console.WriteLine("Uploading " + source + " to " + keyName);
                var request = new PutObjectRequest
                {
                    BucketName = Bucket,
                    Key = keyName.ParseToS3Path(),
                    FilePath = source
                };

                // The file properties go into user metadata, so GetFileInformation can later
                // rebuild them from the metadata.
                request.Metadata.AddFileInformation(fileInformation);

                Console.WriteLine("Added file information");

                // PutObject sends the whole file in one request; S3 caps a single PUT at 5 GB, so
                // larger files need the upload stream.
                await _amazonS3Client.PutObjectAsync(request, cancellationToken);

                Console.WriteLine("Uploaded " + source);
                return true;
            }
            catch (AmazonS3Exception aex)
            {
                Console.WriteLine("S3 error occurred. Exception: " + aex.Message);
                _logger.Error("S3 error occurred. Exception: " + aex.Message);
            }
            catch (Exception ex)
            {

                Console.WriteLine("Exception: " + ex.Message);
                _logger.Error("Exception: " + ex.Message);
            }
            return false;
        }
    }
}

namespace FenleNex.Win.SharedDependencies.S3Controller
{
    /// <summary>
    /// The struct <c>DirectoryContents</c> is used to store and process the content from an S3 client.
    /// </summary>
    internal struct DirectoryContents
    {
        private string[] items;
        private string[] invalidItems;
        private string errorMessage;
    }
}
