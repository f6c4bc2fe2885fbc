using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using OffShootSettings.Setting;

namespace OffShootSettings
{
    /// <summary>
    /// The settings hub: every setting class of OffShootSettings.Setting by name, and their values by flat key,
    /// the setting class name followed by the setting detail (e.g. "CheckpointAutoEnabledMode" is the detail
    /// "AutoEnabledMode" of Checkpoint; "MoveEnabled" is the plain value of MoveEnabled).
    /// Licence and app members are in the SettingProvider.&lt;Area&gt;.cs parts.
    /// </summary>
    public partial class SettingProvider : INotifyPropertyChanged
    {
        #region Fields

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object _instanceLock = new object();
        private static SettingProvider _instance;

        /// <summary>
        /// One instance of each setting class, by class name.
        /// </summary>
        private readonly Dictionary<string, SpecificSettingBase> _settings;

        #endregion

        #region Constructor

        private SettingProvider()
        {
            _settings = LoadableTypes()
                .Where(type => type.IsClass && !type.IsAbstract && typeof(SpecificSettingBase).IsAssignableFrom(type))
                .ToDictionary(type => type.Name, type => (SpecificSettingBase)Activator.CreateInstance(type, true));
        }

        /// <summary>
        /// The types of this assembly that load here: off Windows the types built on WPF do not load.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes()
        {
            try
            {
                return typeof(SpecificSettingBase).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }

        public static SettingProvider Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    return _instance ??= new SettingProvider();
                }
            }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Settings

        /// <summary>
        /// The setting class of that name.
        /// </summary>
        public SpecificSettingBase GetSetting(string settingName)
        {
            if (string.IsNullOrWhiteSpace(settingName))
                throw new ArgumentException("The provided string is empty");

            if (!_settings.TryGetValue(settingName, out var setting))
                throw new ArgumentException($"Setting: {settingName} does not exists");

            return setting;
        }

        /// <summary>
        /// Reads the value of a flat key: the setting's plain value, or the value of its detail.
        /// </summary>
        public T GetValue<T>(string key)
        {
            var setting = SplitKey(key, out var settingDetail);
            return settingDetail.Length == 0 ? setting.GetValue<T>() : setting.GetValue<T>(settingDetail);
        }

        /// <summary>
        /// Stores the value of a flat key and tells PropertyChanged with that key.
        /// </summary>
        public void SetValue<T>(string key, T value)
        {
            var setting = SplitKey(key, out var settingDetail);
            if (settingDetail.Length == 0)
                setting.SetValue(value);
            else
                setting.SetValue(value, settingDetail);

            OnPropertyChanged(key);
        }

        /// <summary>
        /// Deletes the value of a flat key, so that its default comes back.
        /// </summary>
        public void DeleteValue(string key)
        {
            var setting = SplitKey(key, out var settingDetail);
            if (settingDetail.Length == 0)
                setting.DeleteValue();
            else
                setting.DeleteValue(settingDetail);
        }

        /// <summary>
        /// The setting whose class name is the longest start of the key; the rest of the key is the detail.
        /// </summary>
        private SpecificSettingBase SplitKey(string key, out string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("The provided string is empty");

            var settingName = _settings.Keys
                .Where(name => key.StartsWith(name, StringComparison.Ordinal))
                .OrderByDescending(name => name.Length)
                .FirstOrDefault();

            if (settingName == null)
                throw new ArgumentException($"Setting: {key} does not exists");

            settingDetail = key.Substring(settingName.Length);
            return _settings[settingName];
        }

        #endregion

        #region Folders

        /// <summary>
        /// The roaming data folder of the app (logs, reports, crash reports), ending with a separator.
        /// </summary>
        public static string OffShootApplicationDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Settings.SettingProvider.APPLICATION_NAME) + Path.DirectorySeparatorChar;

        /// <summary>
        /// The local (not roaming) data folder of the app, for caches.
        /// </summary>
        private static string OffShootLocalApplicationDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Settings.SettingProvider.APPLICATION_NAME);

        /// <summary>
        /// The service's data folder, shared by all users.
        /// </summary>
        public static string ServiceDataPath => Settings.SettingProvider.Instance.ProgramDataPath;

        /// <summary>
        /// The folder of the running executable, without a trailing separator.
        /// </summary>
        public static string ExecutablePath => Path.GetDirectoryName(ApplicationInfo.ApplicationLocation);

        /// <summary>
        /// The onboarding pages shipped beside the executable, ending with a separator.
        /// </summary>
        public static string CompleteOnboardingPath => Path.Combine(ExecutablePath, "Onboarding") + Path.DirectorySeparatorChar;

        public static string OnboardingWebviewCachePath => Path.Combine(OffShootLocalApplicationDataFolder, "OnboardingCache");

        public static string PDFWebviewCachePath => Path.Combine(OffShootLocalApplicationDataFolder, "PDFCache");

        public static string HermesCacheFolder => Path.Combine(OffShootLocalApplicationDataFolder, "HermesCache");

        #endregion
    }
}
