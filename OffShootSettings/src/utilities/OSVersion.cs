using System.ComponentModel;

namespace OffShootSettings.utilities
{
    /// <summary>
    /// The Windows release the app runs on, in release order, so that later releases compare
    /// greater (Windows 10 is 13). Description holds the name written into logs.
    /// </summary>
    public enum OSVersion
    {
        [Description("Unknown OS")]
        Unknown = 0,
        [Description("Windows 7")]
        Windows7 = 10,
        [Description("Windows 8")]
        Windows8 = 11,
        [Description("Windows 8.1")]
        Windows81 = 12,
        [Description("Windows 10")]
        Windows10 = 13,
        [Description("Windows 11")]
        Windows11 = 14
    }
}
