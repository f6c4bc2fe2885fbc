/*
 * Checksum choices; the upper-case members have display Descriptions, while XXH64 and XXH128 have
 * none.
 */
using System.ComponentModel;

namespace Resources.Types
{
    public enum LegacychecksumType
    {
        [Description("MD5")]     
        MD5,
        [Description("SHA1")]    
        SHA1,
        [Description("C4")]     
        C4, 
        /// <summary>
        /// All is a value of its own and not a combination of flags, since the enum is not marked
        /// [Flags].
        /// </summary>
        [Description("All")]    
        All,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        XXH64,
        XXH128
    }
}
