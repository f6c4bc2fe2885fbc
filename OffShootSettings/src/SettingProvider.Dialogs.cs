namespace OffShootSettings
{
    /// <summary>
    /// What the settings dialog asks of the provider beyond plain values: the script of each event (Scripting
    /// tab) and the reset of the alerts the user opted out of (General tab).
    /// </summary>
    public partial class SettingProvider
    {
        #region Settings dialog

        /// <summary>
        /// The script path stored for an event, by the event's setting name (EventScriptInformation.Setting, the
        /// detail of EventScript that EventLogsProvider reads); empty when none is set.
        /// </summary>
        public string GetEventScriptPath(string eventSetting)
        {
            return GetValue<string>("EventScript" + eventSetting);
        }

        public void SetEventScriptPath(string eventSetting, string scriptPath)
        {
            SetValue("EventScript" + eventSetting, scriptPath);
        }

        /// <summary>
        /// Shows again every alert the user opted out of.
        /// </summary>
        public void ResetAlertOptOut()
        {
            DeleteValue("AlertOptOut");
        }

        #endregion
    }
}
