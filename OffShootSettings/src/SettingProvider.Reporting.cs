namespace OffShootSettings
{
    /// <summary>
    /// Where the reports' media tools are: the Hermes command-line tool that indexes clips and
    /// extracts their metadata and stills ships beside the executable.
    /// </summary>
    public partial class SettingProvider
    {
        public static string HermesPath => Path.Combine(ExecutablePath, "hermes.exe");
    }
}
