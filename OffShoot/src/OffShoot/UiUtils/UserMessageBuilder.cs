/*
 * Maps an InvalidNodeException to localized user text by switching on its Reason. Formats that
 * name a disk have the exception's DiskLabel filled in.
 */
using IBusinessLogic.Exceptions;
using Localization;

namespace OffShoot.UiUtils
{
    /// <summary>
    /// The text shown to the user for a refused node, by the reason the engine gives.
    /// </summary>
    public static class UserMessageBuilder
    {
        public static string HandleInvalidNodeException(InvalidNodeException invalidNodeException)
        {
            // FILE_AS_DESTINATION, PATHS_ON_DIFFERENT_DRIVES and S3_AS_SOURCE give fixed texts
            // without a label. Any reason not listed falls to the generic not-available text,
            // which still shows DiskLabel.
            return invalidNodeException.Reason switch
            {
                InvalidReasonType.FILE_AS_DESTINATION => Localized.InvalidDestinationIsFile,
                InvalidReasonType.DRIVE_IS_WRITE_PROTECTED => string.Format(Localized.InvalidDestinationWriteProtected, invalidNodeException.DiskLabel),
                InvalidReasonType.PATH_DOES_NOT_EXIST => string.Format(Localized.InvalidSourceNotAvailable, invalidNodeException.DiskLabel),
                InvalidReasonType.PATHS_ON_DIFFERENT_DRIVES => Localized.InvalidSourceDifferentRootPaths,
                InvalidReasonType.S3_AS_SOURCE => Localized.InvalidSourceS3Bucket,
                _ => string.Format(Localized.InvalidNodeNotAvailable, invalidNodeException.DiskLabel)
            };
        }
    }
}
