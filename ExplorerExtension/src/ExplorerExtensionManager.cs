/*
 * Adds and removes Windows Explorer right-click entries under the current user's registry hive.
 * Each entry starts the installed executable with a URL-protocol argument that names an action and
 * the clicked path. Install reads the install folder from the product's registry key, then writes
 * verb subkeys under three shell roots. Uninstall deletes the same verb names, and IsInstalled
 * checks for one of them. The methods share the paths and commands arrays, so verb names must stay
 * the same across them, and each method catches exceptions and only logs them.
 */
using log4net;
using Localization;
using Microsoft.Win32;
using System.Reflection;

namespace ExplorerExtension
{
    public static class ExplorerExtensionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shell roots: * covers every file, Directory\Background covers right-clicks on empty
        /// folder space, and Directory covers folders themselves. Each ends in a backslash so a
        /// verb name can be appended.
        /// </summary>
        private static readonly string[] paths = [
            @"SOFTWARE\Classes\*\shell\",
            @"SOFTWARE\Classes\Directory\Background\shell\",
            @"SOFTWARE\Classes\Directory\shell\"];

        /// <summary>
        /// Localized verb names, used as subkey names. Their order must match explorerCommandParams
        /// in Install, because index j pairs a name with its action.
        /// </summary>
        private static readonly string[] commands = [
            Localized.ContextCopyToClipboard,
            Localized.ContextPasteFromClipboard,
            Localized.ContextSetAsSource,
            Localized.ContextSetAsDestination];

        public static void Install(string registryKey, string executable, string urlProtocol)
        {
            try
            {
                // Arguments for the four actions, in the same order as commands. Each starts with
                // a space so it can follow the quoted executable path, and the shell fills %v with
                // the clicked item.
                var explorerCommandParams = new string[]{
                @" """ + urlProtocol + @"copyToClipboard?path=""%v""""&showOffShoot=False",
                @" """ + urlProtocol + @"pasteFromClipboard?path=""%v""""",
                @" """ + urlProtocol + @"setContextSource?path=""%v""""",
                @" """ + urlProtocol + @"setDestination?path=""%v"""""};

                // If SOFTWARE\registryKey is absent, OpenSubKey returns null and this throws into
                // the catch before anything is written.
                var commandPath = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + registryKey).GetValue("InstallationPath");
                // The install folder is joined to executable with no separator added, so the
                // folder must end in one: C:\App\ plus app.exe gives "C:\App\app.exe".
                var executablePath = $"\"{commandPath}{executable}\"";
                for (int i = 0; i < paths.Length; i++)
                {
                    // Opened writable so verbs can be added beneath it, and created if the root
                    // does not exist yet.
                    var explorerKey = Registry.CurrentUser.OpenSubKey(paths[i], true);
                    if (explorerKey == null)
                        explorerKey = Registry.CurrentUser.CreateSubKey(paths[i]);

                    using (explorerKey)
                    {
                        RegistryKey subKey = null;
                        // The all-files root gets only two verbs, Copy and set-as-source, with
                        // their arguments written inline rather than taken from
                        // explorerCommandParams.
                        if (paths[i].Contains('*'))
                        {
                            var subParent = GetSubParent("Copy ");
                            // CreateSubKey also opens a key that already exists, so running
                            // Install again overwrites the values instead of failing.
                            explorerKey.CreateSubKey(subParent);
                            subKey = explorerKey.OpenSubKey(subParent, true);
                            subKey.SetValue("MultiSelectmodel", "Player");
                            subKey.SetValue("Icon", executablePath + ",0");
                            subKey.SetValue("SeparatorBefore", "");
                            subKey.SetValue("Position", "Bottom");
                            subKey.CreateSubKey("command").SetValue("", executablePath + @" """ + urlProtocol + @"copyToClipboard?path=""%v""""&showOffShoot=False");

                            subParent = GetSubParent(Localized.ContextSetAsSource);
                            explorerKey.CreateSubKey(subParent);
                            subKey = explorerKey.OpenSubKey(subParent, true);
                            subKey.SetValue("MultiSelectmodel", "Player");
                            subKey.SetValue("Icon", executablePath + ",0");
                            subKey.SetValue("SeparatorAfter", "");
                            subKey.SetValue("Position", "Bottom");
                            subKey.CreateSubKey("command").SetValue("", executablePath + @" """ + urlProtocol + @"setContextSource?path=""%v""""");
                        }
                        else
                        {
                            // The folder and background roots get all four verbs, each paired by
                            // index with its argument.
                            for (int j = 0; j < commands.Length; j++)
                            {
                                var subParent = GetSubParent(commands[j]);
                                explorerKey.CreateSubKey(subParent);
                                subKey = explorerKey.OpenSubKey(subParent, true);
                                subKey.SetValue("Icon", executablePath + ",0");

                                if (commands[j] == Localized.ContextSetAsSource ||
                                    commands[j] == Localized.ContextCopyToClipboard)
                                    subKey.SetValue("MultiSelectmodel", "Player");

                                if (commands[j] == Localized.ContextCopyToClipboard)
                                    subKey.SetValue("SeparatorBefore", "");

                                // Set-as-source gets a separator after it. Under the Directory
                                // root, paste and destination are limited to a single selection,
                                // while the Background root sets no selection model for them.
                                if (commands[j] == Localized.ContextSetAsSource)
                                    subKey.SetValue("SeparatorAfter", "");
                                else if (!paths[i].Contains("Background"))
                                {
                                    if (commands[j] == Localized.ContextCopyToClipboard)
                                        subKey.SetValue("MultiSelectmodel", "Player");
                                    else
                                        subKey.SetValue("MultiSelectModel", "Single");
                                }

                                subKey.SetValue("Position", "Bottom");
                                subKey.CreateSubKey("command").SetValue("", executablePath + explorerCommandParams[j]);
                            }
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Keys written before the failure are left in place.
                _logger.Error($"Exception occured while enabling the Explorer Extension. Error: {ex.Message}");
            }
        }

        public static void Uninstall()
        {
            try
            {
                // Deletes the same verb names Install created under each root. DeleteSubKeyTree
                // throws when a verb is missing, and a missing root leaves explorerkey null, so
                // the first absent key ends the whole loop in the catch.
                for (int i = 0; i < paths.Length; i++)
                {
                    using var explorerkey = Registry.CurrentUser.OpenSubKey(paths[i], true);
                    if (paths[i].Contains('*'))
                    {
                        explorerkey.DeleteSubKeyTree(GetSubParent(Localized.ContextSetAsSource));
                        explorerkey.DeleteSubKeyTree(GetSubParent("Copy "));
                    }
                    else
                    {
                        for (int j = 0; j < commands.Length; j++)
                            explorerkey.DeleteSubKeyTree(GetSubParent(commands[j]));
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error($"Exception occured while disabling the Explorer Extension. Error: {ex.Message}");
            }
        }

        public static bool IsInstalled()
        {
            try
            {
                // Only the all-files Copy verb's command key is checked, so a partly installed set
                // can still report true.
                using var key = Registry.CurrentUser.OpenSubKey(paths[0] + @"Copy \command", true);
                return key != null;
            }
            catch (System.Exception ex)
            {
                _logger.Error($"Exception occured while checking Explorer Extension installed. Error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the name unchanged, so Install and Uninstall build identical verb key names.
        /// </summary>
        private static string GetSubParent(string subParent) => subParent;
    }
}
