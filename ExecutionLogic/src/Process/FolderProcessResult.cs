/*
 * Defines the result objects for folder, file and hash processing, each an IThreadProcessResult,
 * with success and failure subclasses for each kind. Folder and hash results are built empty and
 * filled through their public fields, while file results take their values in the constructor.
 * Failures carry a message and an optional exception, and the file and folder successes carry a
 * Skipped flag.
 */
using IBusinessLogic.Entities.Process;
using System;

namespace ExecutionLogic.Process
{
    public class FolderProcessResult : IThreadProcessResult
    {
        public FolderProcessResult()
        {
        }

        /// <summary>
        /// Target file or folder
        /// </summary>
        public string Target;
    }

    public class FileProcessResult : IThreadProcessResult
    {
        public FileProcessResult()
        {
        }

        /// <summary>
        /// Target file or folder
        /// </summary>
        public string Target;

        /// <summary>
        /// Bytes processed
        /// </summary>
        public long BytesProcessed;
    }

    public class FolderProcessSucces : FolderProcessResult
    {
        public FolderProcessSucces()
        {
        }

        public bool Skipped;
    }

    public class FolderProcessFailure : FolderProcessResult
    {
        public FolderProcessFailure()
        {
        }

        public string Message;
        public Exception Exception;
    }

    public class FileProcessSucces : FileProcessResult
    {
        /// <summary>
        /// Skipped defaults to false, so reporting a completed file needs only the target and byte
        /// count.
        /// </summary>
        public FileProcessSucces(string target, long bytesProcessed, bool skipped=false)
        {
            Target = target;
            BytesProcessed = bytesProcessed;
            Skipped = skipped;
        }

        public bool Skipped;
    }

    public class FileProcessFailure : FileProcessResult
    {
        /// <summary>
        /// Message defaults to empty and Exception to null, so a failure can be reported from
        /// target and byte count alone.
        /// </summary>
        public FileProcessFailure(string target, long bytesProcessed, string message = "", Exception exception = null)
        {
            Target = target;
            BytesProcessed = bytesProcessed;
            Message = message;
            Exception = exception;
        }

        public string Message;
        public Exception Exception;
    }

    public class HashProcessSucces : HashProcessResult
    {
        public HashProcessSucces()
        {
        }
    }

    public class HashProcessFailure : HashProcessResult
    {
        /// <summary>
        /// Hash starts as an empty string rather than null, while ExpectedHash stays null until a
        /// caller sets it.
        /// </summary>
        public HashProcessFailure()
        {
            Hash = String.Empty;
        }

        public string Message;
        public Exception Exception;
    }

    public class HashProcessResult : IThreadProcessResult
    {
        public HashProcessResult()
        {
        }

        public string Hash;
        public string ExpectedHash;
    }
}
