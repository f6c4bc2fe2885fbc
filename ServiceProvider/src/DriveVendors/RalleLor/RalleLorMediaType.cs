/*
 * Media kinds for RalleLor drives; UKNOWN is the zero value and therefore the default.
 */
namespace Service.DriveVendors.RalleLor
{
    public enum RalleLorMediaType
    {
        UKNOWN,
        SDC,
        CFS,
        CFX
    }
}
