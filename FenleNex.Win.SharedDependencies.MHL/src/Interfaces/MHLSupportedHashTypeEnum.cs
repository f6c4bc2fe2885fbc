/*
 * Hash algorithms are numbered from 1, so the default value 0 matches no member.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    public enum MHLSupportedHashTypeEnum
    {
        XXH64 = 1,
        MD5 = 2,
        SHA1 = 3,
        C4 = 4,
        XXH3 = 5,
        XXH128 = 6
    }
}
