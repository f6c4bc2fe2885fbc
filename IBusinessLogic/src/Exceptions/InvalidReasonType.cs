/*
 * Lists the reasons a path selection is invalid. UNKNOWN comes first, so it is the default value
 * of zero.
 */
namespace IBusinessLogic.Exceptions
{
   public enum InvalidReasonType
   {
      UNKNOWN,
      FILE_AS_DESTINATION,
      PATH_DOES_NOT_EXIST,
      PATHS_ON_DIFFERENT_DRIVES,
      DRIVE_DOES_NOT_EXIST,
      DRIVE_IS_WRITE_PROTECTED,
      S3_AS_SOURCE
   }
}
