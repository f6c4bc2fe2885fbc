// Stand-in for Microsoft.Win32.Registry, RegistryKey, RegistryValueKind and RegistryValueOptions (the members the
// repo calls), compiled into OffShoot.Core only off Windows, where .NET's registry throws PlatformNotSupported.
// Keys and values are kept in a JSON file: $OFFSHOOT_REGISTRY_FILE, else <user config folder>/OffShoot/registry.json.
// The file is read on every access, so a value written by one process or object is seen by the next.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Win32
{
    internal enum RegistryValueKind
    {
        None = -1,
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    [Flags]
    internal enum RegistryValueOptions
    {
        None = 0,
        DoNotExpandEnvironmentNames = 1
    }

    internal static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", true);
        /// <summary>
        /// Here HKEY_CLASSES_ROOT is a key of its own in the file, unlike Windows, where it is a
        /// merged view of the machine's and the current user's classes keys.
        /// </summary>
        public static readonly RegistryKey ClassesRoot = new RegistryKey("HKEY_CLASSES_ROOT", true);
        /// <summary>
        /// HKEY_LOCAL_MACHINE is kept in the same per-user file as the other roots, so its values
        /// are not shared between users and need no extra rights to write, unlike the real machine
        /// hive.
        /// </summary>
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);

        /// <summary>
        /// Null when the key is missing, defaultValue when only the value is missing.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            using var key = GetRoot(keyName).OpenSubKey(SubPath(keyName));
            return key == null ? null : key.GetValue(valueName, defaultValue);
        }

        /// <summary>
        /// Creates the key when it is missing.
        /// </summary>
        public static void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            using var key = GetRoot(keyName).CreateSubKey(SubPath(keyName));
            key.SetValue(valueName, value, valueKind);
        }

        private static RegistryKey GetRoot(string keyName)
        {
            var rootName = keyName.Split('\\')[0];
            if (rootName.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase))
                return CurrentUser;
            if (rootName.Equals(ClassesRoot.Name, StringComparison.OrdinalIgnoreCase))
                return ClassesRoot;
            if (rootName.Equals(LocalMachine.Name, StringComparison.OrdinalIgnoreCase))
                return LocalMachine;
            // Only the three roots above are known, so a name starting with HKEY_USERS or
            // HKEY_CURRENT_CONFIG throws here, while the real Registry accepts them.
            throw new ArgumentException($"Registry key name must start with a valid base key name: {keyName}", nameof(keyName));
        }

        private static string SubPath(string keyName)
        {
            var separator = keyName.IndexOf('\\');
            return separator < 0 ? string.Empty : keyName.Substring(separator + 1);
        }
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly bool _writable;

        internal RegistryKey(string name, bool writable)
        {
            Name = name;
            _writable = writable;
        }

        public string Name { get; }

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            var path = Combine(name);
            return RegistryFile.Read(keys => keys.ContainsKey(path)) ? new RegistryKey(path, writable) : null;
        }

        /// <summary>
        /// Opens the sub key for writing, creating it and any missing parents.
        /// </summary>
        public RegistryKey CreateSubKey(string subkey)
        {
            EnsureWritable();
            var path = Combine(subkey);
            RegistryFile.Write(keys =>
            {
                for (var parent = path; parent.Length > Name.Length; parent = parent.Substring(0, parent.LastIndexOf('\\')))
                    if (!keys.ContainsKey(parent))
                        keys[parent] = NewValues();
            });
            return new RegistryKey(path, true);
        }

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue) => GetValue(name, defaultValue, RegistryValueOptions.None);

        public object GetValue(string name, object defaultValue, RegistryValueOptions options)
        {
            var stored = RegistryFile.Read(keys =>
                keys.TryGetValue(Name, out var values) && values.TryGetValue(name ?? string.Empty, out var value) ? value : null);
            if (stored == null)
                return defaultValue;

            var data = stored.ToData();
            if (stored.Kind == RegistryValueKind.ExpandString && !options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames))
                return Environment.ExpandEnvironmentVariables((string)data);
            return data;
        }

        public void SetValue(string name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            ArgumentNullException.ThrowIfNull(value);
            EnsureWritable();
            var stored = StoredValue.From(value, valueKind);
            RegistryFile.Write(keys =>
            {
                if (!keys.TryGetValue(Name, out var values))
                    throw new IOException($"The registry key {Name} has been deleted.");
                values[name ?? string.Empty] = stored;
            });
        }

        public void DeleteValue(string name)
        {
            EnsureWritable();
            RegistryFile.Write(keys =>
            {
                if (!keys.TryGetValue(Name, out var values) || !values.Remove(name ?? string.Empty))
                    throw new ArgumentException("No value exists with that name.", nameof(name));
            });
        }

        public RegistryValueKind GetValueKind(string name)
        {
            var stored = RegistryFile.Read(keys =>
                keys.TryGetValue(Name, out var values) && values.TryGetValue(name ?? string.Empty, out var value) ? value : null);
            return stored?.Kind ?? throw new IOException("The specified registry value does not exist.");
        }

        public string[] GetValueNames() =>
            RegistryFile.Read(keys => keys.TryGetValue(Name, out var values) ? values.Keys.ToArray() : Array.Empty<string>());

        public string[] GetSubKeyNames() =>
            RegistryFile.Read(keys => keys.Keys
                .Where(path => path.StartsWith(Name + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(path => path.Substring(Name.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());

        public void DeleteSubKeyTree(string subkey)
        {
            EnsureWritable();
            var path = Combine(subkey);
            RegistryFile.Write(keys =>
            {
                if (!keys.ContainsKey(path))
                    throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
                foreach (var key in keys.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                                                          k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
                    keys.Remove(key);
            });
        }

        /// <summary>
        /// Nothing is held open, so a disposed key still works and sees later changes, unlike a
        /// closed RegistryKey, which throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
        }

        private string Combine(string subPath)
        {
            var trimmed = (subPath ?? string.Empty).Trim('\\');
            return trimmed.Length == 0 ? Name : Name + "\\" + trimmed;
        }

        private void EnsureWritable()
        {
            if (!_writable)
                throw new UnauthorizedAccessException($"Cannot write to the registry key {Name}.");
        }

        internal static Dictionary<string, StoredValue> NewValues() => new Dictionary<string, StoredValue>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One value with its kind, as kept in the file.
    /// </summary>
    internal sealed class StoredValue
    {
        public RegistryValueKind Kind { get; set; }
        public JToken Data { get; set; }

        /// <summary>
        /// Converts as the registry does: DWord/QWord take any number or bool, String any value's text;
        /// without a kind an int is a DWord, byte[] Binary, string[] MultiString and anything else its text.
        /// </summary>
        public static StoredValue From(object value, RegistryValueKind kind)
        {
            if (kind == RegistryValueKind.Unknown)
                kind = value switch
                {
                    int => RegistryValueKind.DWord,
                    byte[] => RegistryValueKind.Binary,
                    string[] => RegistryValueKind.MultiString,
                    _ => RegistryValueKind.String
                };

            object data = kind switch
            {
                RegistryValueKind.DWord => Convert.ToInt32(value),
                RegistryValueKind.QWord => Convert.ToInt64(value),
                RegistryValueKind.Binary or RegistryValueKind.None => (byte[])value,
                RegistryValueKind.MultiString => (string[])value,
                _ => value.ToString()
            };
            return new StoredValue { Kind = kind, Data = JToken.FromObject(data) };
        }

        public object ToData() => Kind switch
        {
            RegistryValueKind.DWord => Data.ToObject<int>(),
            RegistryValueKind.QWord => Data.ToObject<long>(),
            RegistryValueKind.Binary or RegistryValueKind.None => Data.ToObject<byte[]>(),
            RegistryValueKind.MultiString => Data.ToObject<string[]>(),
            _ => Data.ToObject<string>()
        };
    }

    /// <summary>
    /// The file behind the stand-in: full key path -> value name -> value. The root keys always exist.
    /// </summary>
    internal static class RegistryFile
    {
        public const string FILE_VARIABLE = "OFFSHOOT_REGISTRY_FILE";

        private static readonly object _lock = new object();

        public static string FilePath =>
            Environment.GetEnvironmentVariable(FILE_VARIABLE) is { Length: > 0 } path
                ? path
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OffShoot", "registry.json");

        public static T Read<T>(Func<Dictionary<string, Dictionary<string, StoredValue>>, T> read)
        {
            lock (_lock)
            {
                return read(Load(FilePath));
            }
        }

        public static void Write(Action<Dictionary<string, Dictionary<string, StoredValue>>> change)
        {
            lock (_lock)
            {
                var file = FilePath;
                var keys = Load(file);
                change(keys);

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                var temporaryFile = file + ".tmp";
                File.WriteAllText(temporaryFile, JsonConvert.SerializeObject(keys, Formatting.Indented));
                File.Move(temporaryFile, file, true);
            }
        }

        private static Dictionary<string, Dictionary<string, StoredValue>> Load(string file)
        {
            var keys = new Dictionary<string, Dictionary<string, StoredValue>>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(file))
            {
                var stored = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, StoredValue>>>(File.ReadAllText(file));
                foreach (var key in stored ?? new Dictionary<string, Dictionary<string, StoredValue>>())
                    keys[key.Key] = new Dictionary<string, StoredValue>(key.Value, StringComparer.OrdinalIgnoreCase);
            }

            keys.TryAdd(Registry.CurrentUser.Name, RegistryKey.NewValues());
            keys.TryAdd(Registry.ClassesRoot.Name, RegistryKey.NewValues());
            keys.TryAdd(Registry.LocalMachine.Name, RegistryKey.NewValues());
            return keys;
        }
    }
}
