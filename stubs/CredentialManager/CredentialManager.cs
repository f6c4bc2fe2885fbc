// Stand-in for Meziantou.Framework.Win32.CredentialManager (the Windows Credential Manager, generic credentials; the
// members the repo calls), compiled into OffShoot.Core only off Windows, where the package's calls into advapi32 fail.
// Entries are kept in a JSON file: $OFFSHOOT_CREDENTIALS_FILE, else <user config folder>/OffShoot/credentials.json.
// The file is read on every access; a session-only entry is kept like the others.
using Newtonsoft.Json;

namespace Meziantou.Framework.Win32
{
    internal enum CredentialPersistence
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }

    internal sealed class Credential
    {
        public string ApplicationName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    internal static class CredentialManager
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Null when nothing is stored under the name.
        /// </summary>
        public static Credential ReadCredential(string applicationName)
        {
            lock (_lock)
            {
                return Read().TryGetValue(applicationName, out var credential) ? credential : null;
            }
        }

        public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
        {
            lock (_lock)
            {
                var credentials = Read();
                credentials[applicationName] = new Credential { ApplicationName = applicationName, UserName = userName, Password = secret };
                Write(credentials);
            }
        }

        public static bool TryDeleteCredential(string applicationName)
        {
            lock (_lock)
            {
                var credentials = Read();
                if (!credentials.Remove(applicationName))
                {
                    return false;
                }
                Write(credentials);
                return true;
            }
        }

        private static string FilePath =>
            Environment.GetEnvironmentVariable("OFFSHOOT_CREDENTIALS_FILE") is { Length: > 0 } path
                ? path
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OffShoot", "credentials.json");

        private static Dictionary<string, Credential> Read()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, Credential>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, Credential>()
                : new Dictionary<string, Credential>();
        }

        private static void Write(Dictionary<string, Credential> credentials)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(credentials, Formatting.Indented));
        }
    }
}
