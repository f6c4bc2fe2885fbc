/*
 * Holds the shared names for the service pipe, its message prefixes and types, and its log and
 * cache files, and builds full file paths from them. Every path joins a file name onto one folder
 * under the machine-wide common application data directory, so all these files sit together.
 */
namespace Settings;

public class SettingProvider
{
    public const string APPLICATION_NAME = "OffShoot";
    public const string APPLICATION_NAME_WITHOUT_SPACES = "OffShoot";

    public const string SERVICE_PIPE_NAME = "OffShootService";
    public const string SERVICE_LOG = "OffShootService.log";
    public const string IXDEFEN_STDERR_LOG = "IXDEFEN.log";
    public const string RALLELOR_LIBRARY_CACHE = ".cid_cache";
    public const string RALLELOR_LIBRARY_LOG = "refreshprodll.log";
    
    public const string PIPE_MESSAGE_PREFIX_RALLELOR = "RalleLor";
    public const string PIPE_MESSAGE_PREFIX_IXDEFEN = "IXDEFEN";

    public const string PIPE_MESSAGE_TYPE_GET_DEVICES = "GetDevices";
    public const string PIPE_MESSAGE_TYPE_GET_DEVICE = "GetDevice";
    public const string PIPE_MESSAGE_TYPE_EJECT_DEVICE = "EjectDevice";
    public const string PIPE_MESSAGE_TYPE_SANITIZE_DEVICE = "SanitizeDevice";
    public const string PIPE_MESSAGE_TYPE_HEALTH_CHECK_DEVICE = "HealthCheckDevice";
    public const string PIPE_MESSAGE_TYPE_UPDATE_DEVICE = "UpdateDevice";

    private static SettingProvider? _settingProvider;
    /// <summary>
    /// Created on first access and reused afterwards; the private constructor makes this the only
    /// way to get an instance.
    /// </summary>
    public static SettingProvider Instance => _settingProvider ??= new SettingProvider();

    private SettingProvider()
    {
    }
    
    
    /// <summary>
    /// Recomputed on every read, and the other path properties build on it, so changing this folder
    /// moves every log and cache file.
    /// </summary>
    public string ProgramDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APPLICATION_NAME);
    public string CompleteServiceLogPath => Path.Combine(ProgramDataPath, SERVICE_LOG);
    public string CompleteIXDEFENLogPath => Path.Combine(ProgramDataPath, IXDEFEN_STDERR_LOG);
    public string CompleteLibraryLogPath => Path.Combine(ProgramDataPath, RALLELOR_LIBRARY_LOG);
    public string CompleteLibraryCachePath => Path.Combine(ProgramDataPath, RALLELOR_LIBRARY_CACHE);
}
