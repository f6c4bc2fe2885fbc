using FenleNex.Win.SharedDependencies.S3Controller.Indexing;
using FenleNex.Win.SharedDependencies.S3Controller.Transfer;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.S3Controller.Client
{
    /// <summary>
    /// Clients come from S3ClientProvider.GetS3Client, which returns null when construction fails,
    /// so callers must check for null.
    /// </summary>
    public interface IS3Client
    {
        /// <summary>
        /// The bucket which the client input and output streams and requests operate on
        /// </summary>
        string Bucket { get; }

        /// <summary>
        /// The AccessKey to the AWS bucket
        /// </summary>
        string AccessKey { get; }

        /// <summary>
        /// The SecretKey to the AWS bucket
        /// </summary>
        string SecretKey { get; }

        /// <summary>
        /// The URL to an Amazon S3 compatible storage endpoint
        /// </summary>
        string Endpoint { get; }

        /// <summary>
        /// The AWS region
        /// </summary>
        string RegionKey { get; }

        /// <summary>
        /// True if Amazon S3 path style should be used
        /// </summary>
        bool UsePathStyle { get; }

        /// <summary>
        /// Check connection with client.
        /// </summary>
        /// <returns>A CheckConnectionStatus based on the result of the connection.</returns>
        public ConnectionStatus CheckConnection();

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
        public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortDirectories = false, string searchPattern = null);

        /// <summary>
        /// Get the content of an S3 directory.
        /// This function retrieves a list of both directories and files indexed by the S3 client.
        /// </summary>
        /// <param name="directory">The directory to retrieve the contents of</param>
        /// <returns>A tuple containing a list of directories and files contained within the directory given as an input parameter.</returns>
        public Task<Tuple<IList<IIndexDirectory>, IList<IIndexFile>>> GetS3DirectoryContentAsync(IIndexDirectory directory);


        /// <summary>
        /// Get a UnixFileInformation object based on the key of an S3 object
        /// </summary>
        /// <param name="path">The key of the S3 object</param>
        /// <returns>A UnixFileInformation object based on the key of an S3 object</returns>
        public IFileInformation GetFileInformation(string path);

        /// <summary>
        /// Get a UnixDirectoryInformation object based on the key of an S3 object
        /// </summary>
        /// <param name="path">The key of the S3 object</param>
        /// <returns>A UnixDirectoryInformation object based on the key of an S3 object</returns>
        public IDirectoryInformation GetDirectoryInformation(string path);


        /// <summary>
        /// Uploads the source file and stores it on the S3 bucket under the input "keyName" with the individual properties as metadata
        /// </summary>
        /// <param name="source">The file path to the file that should be uploaded</param>
        /// <param name="keyName">The destination name of the file on the S3 bucket</param>
        /// <param name="fileInformation">The properties of the file that should be uploaded and stored as metadata of the file</param>
        /// <param name="cancellationToken">The cancellation token that determines if the upload should be cancelled</param>
        /// <returns>True if successfull upload</returns>
        public Task<bool> UploadFile(string source, string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default);


        /// <summary>
        /// Gets the output stream of an existi
        /// ng or non-existing S3 object.
        /// </summary>
        /// <param name="keyName">The key of an existing or non-existing S3 object</param>
        /// <param name="cancellationToken">The CancellationToken which determines if the operation should be cancelled</param>
        /// <param name="concurrency">The amount of threads that will upload the stream concurrently</param>
        /// <param name="multipartSize">The size of the buffer</param>
        /// <returns>The output stream of an existing or non-existing S3 object</returns>
        public S3UploadStream GetOutputStream(string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default, int concurrency = 10, long multipartSize = 5242880);

        /// <summary>
        /// Gets the input stream of an existing S3 object.
        /// </summary>
        /// <param name="keyName">The key of an existing S3 object</param>
        /// <param name="cancellationToken">The CancellationToken which determines if the operation should be cancelled</param>
        /// <returns>The input stream of an existing S3 object</returns>
        public S3DownloadStream GetInputStream(string keyName, CancellationToken cancellationToken = default);
    }
}
