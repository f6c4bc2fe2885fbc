namespace OffShootSettings
{
    /// <summary>
    /// The app's members: its automation URLs and the start, window and quit values it keeps.
    /// </summary>
    public partial class SettingProvider
    {
        #region App

        public Version ApplicationVersion => ApplicationInfo.ApplicationVersion;

        /// <summary>
        /// The app's automation protocol, as the Explorer menu, the onboarding pages and other programs call it.
        /// </summary>
        public const string URL_PROTOCOL = "offshoot://";

        /// <summary>
        /// The automation URL of a command, e.g. "offshoot://quit".
        /// </summary>
        public static string GetUrlString(string command) => URL_PROTOCOL + command;

        #endregion
    }
}
