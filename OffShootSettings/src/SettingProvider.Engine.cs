using System;
using System.IO;
using Resources.Types;

namespace OffShootSettings
{
    /// <summary>
    /// What the engine and its transfers read beside the flat keys: the date copies are dated by,
    /// the transfer limit the licence sets, whether files and their attributes are written at all,
    /// and where the post-transfer tools and the logo shown in notifications are.
    /// </summary>
    public partial class SettingProvider
    {
        #region Transfer

        /// <summary>
        /// The date set in the settings ("DateCurrent"), or now.
        /// </summary>
        public DateTime CurrentDate
        {
            get => GetValue<DateTime>("DateCurrent");
            set => SetValue("DateCurrent", value);
        }

        /// <summary>
        /// Without a licence or trial, transfers are limited to one GB per destination.
        /// </summary>
        public OffShootMode offShootMode => IsOneGBMode ? OffShootMode.ONE_GB : OffShootMode.FULL;

        /// <summary>
        /// Off only while testing transfers: the data then goes nowhere. Kept for the session.
        /// </summary>
        public bool WriteFiles { get; set; } = true;

        /// <summary>
        /// Off only while testing transfers: copies then keep the times they were written at.
        /// </summary>
        public bool WriteFileAttributes { get; set; } = true;

        /// <summary>
        /// The Foolcat program, where its installer puts it.
        /// </summary>
        public string FoolcatInstallLocation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Foolcat", "Foolcat.exe");

        /// <summary>
        /// The Canister program, where its installer puts it.
        /// </summary>
        public string CanisterInstallLocation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Canister", "Canister.exe");

        /// <summary>
        /// The logo shown with notifications, beside the program.
        /// </summary>
        public static string CompleteLogoPath => Path.Combine(ExecutablePath, "Resources", "logo.png");

        #endregion
    }
}
