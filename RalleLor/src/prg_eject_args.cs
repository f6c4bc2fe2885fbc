/*
 * Carries one path string to native code in a fixed inline buffer.
 */
using System.Runtime.InteropServices;

namespace RalleLor;

internal struct prg_eject_args
{
    /// <summary>
    /// Marshaled as 512 characters inline, counting the terminating null.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string cid_cache_file_path;
}
