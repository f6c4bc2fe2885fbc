/*
 * Hash algorithms that can be chosen, with NONE for no hash; each Description holds the display
 * name.
 */
using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// Enum representing the available hash types.
    /// </summary>
    public enum HashTypeEnum
    {
        [Description("")]      
        NONE,
        /// <summary>
        /// Shown as XXH64BE even though the member is named XXH64.
        /// </summary>
        [Description("XXH64BE")]
        XXH64,
        [Description("MD5")]    
        MD5,
        [Description("SHA1")]   
        SHA1,
        [Description("C4")]     
        C4,
        [Description("XXH3")]   
        XXH3,
        [Description("XXH128")] 
        XXH128
    }
}
