/*
 * Names the integer status codes returned by the native library: zero is success under two names,
 * and each failure has its own negative code.
 */
namespace RalleLor
{
    internal enum Result
    {
        SUCCESS_RETVAL = 0,
        /// <summary>
        /// This shares the value 0 with SUCCESS_RETVAL, so formatting a zero status may print
        /// either name.
        /// </summary>
        GENERAL_SUCCESS = 0,
        GENERAL_ERROR = -1,
        INITIATE_ERROR = -2,
        CLOSE_ERROR = -3,
        PRG_UNSUPPORTED_MEDIA = -4,
        PRG_UNMOUNT_FAILED = -5,
        PRG_ERR_SD_FIRMWARE_BEFORE_0723 = -6,
        PRG_NON_RALLELOR_MEDIA = -7,
        PRG_INSUFFICIENT_PRIVILEGE = -8,
        PRG_DRIVER_LOAD_UNLOAD_FAILED = -9,
        PRG_DRIVER_NOT_FOUND = -10,
        PRG_OP_NOT_IMPLEMENTED = -11,
        PRG_ERR_SANITIZE_SMI_CFX = -12,
        PRG_INVALID_CID = -13,
        PRG_SANICAP_NOT_SUPPORTED = -14,
        PRG_SANITIZE_OP_NOT_IMPLEMENTED = -15,
    };
}
