/*
 * Flags enum of four generic access rights as unsigned 32-bit values, combinable with bitwise OR.
 */
namespace FenleNex.Win.SharedDependencies.MHL.XML
{
    [Flags]
    public enum EFileAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000,
        GenericExecute = 0x20000000,
        GenericAll = 0x10000000
    }
}
