using Meziantou.Framework.Win32;

namespace FenleNex.Win.SharedDependencies.Utilities.Credentials
{
    /// <summary>
    /// Keys and secrets kept in the Windows Credential Manager (generic credentials), one entry per id (e.g. a
    /// stored S3 bucket): the key as the user name and the secret as the password.
    /// </summary>
    public static class CredentialsHelper
    {
        /// <summary>
        /// Null key and secret when nothing is stored under the id.
        /// </summary>
        public static void GetCredentials(string id, out string key, out string secret)
        {
            Credential credential = CredentialManager.ReadCredential(id);
            key = credential?.UserName;
            secret = credential?.Password;
        }

        /// <summary>
        /// Stores (or replaces) the entry; a session-only entry is gone after logging off.
        /// </summary>
        public static void SetCredentials(string id, string key, string secret, bool sessionOnly)
        {
            CredentialManager.WriteCredential(id, key, secret, sessionOnly ? CredentialPersistence.Session : CredentialPersistence.LocalMachine);
        }

        public static void RemoveCredentials(string id)
        {
            CredentialManager.TryDeleteCredential(id);
        }
    }
}
