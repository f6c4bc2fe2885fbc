using System.Reflection;
using ExplorerExtension;
using OffShootSettings;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// The registry stand-in of OffShoot.Core (internal there), reached by reflection so that its file lock is shared.
/// </summary>
internal static class StandInRegistry
{
    private static readonly Type _registry = typeof(SettingProvider).Assembly.GetType("Microsoft.Win32.Registry", true);
    private static readonly Type _kind = typeof(SettingProvider).Assembly.GetType("Microsoft.Win32.RegistryValueKind", true);

    /// <summary>
    /// Null when the key is missing.
    /// </summary>
    public static object GetValue(string keyName, string valueName) =>
        _registry.GetMethod("GetValue", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [keyName, valueName, null]);

    public static void SetString(string keyName, string valueName, string value) =>
        _registry.GetMethod("SetValue", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [keyName, valueName, value, Enum.ToObject(_kind, 1)]);
}

/// <summary>
/// The app's jobs below its windows: the Explorer menu (008).
/// </summary>
public class AppTests
{
    private const string SHELL = @"HKEY_CURRENT_USER\SOFTWARE\Classes\";

    #region Explorer menu

    [Fact]
    public void ExplorerMenuInstallWritesTheAutomationCommandsAndUninstallRemovesThem()
    {
        var installationPath = Path.Combine(Path.GetTempPath(), "OffShoot Install") + Path.DirectorySeparatorChar;
        StandInRegistry.SetString(@"HKEY_CURRENT_USER\SOFTWARE\OffShoot", "InstallationPath", installationPath);
        var exe = $"\"{installationPath}OffShoot.exe\"";
        var entries = new[]
        {
            (@"*\shell\Copy ", " \"offshoot://copyToClipboard?path=\"%v\"\"&showOffShoot=False"),
            (@"*\shell\Set as source", " \"offshoot://setContextSource?path=\"%v\""),
            (@"Directory\shell\Copy to clipboard", " \"offshoot://copyToClipboard?path=\"%v\"\"&showOffShoot=False"),
            (@"Directory\shell\Paste from clipboard", " \"offshoot://pasteFromClipboard?path=\"%v\"\""),
            (@"Directory\shell\Set as source", " \"offshoot://setContextSource?path=\"%v\"\""),
            (@"Directory\shell\Set as destination", " \"offshoot://setDestination?path=\"%v\"\""),
            (@"Directory\Background\shell\Set as destination", " \"offshoot://setDestination?path=\"%v\"\""),
        };

        // The settings dialog's ExplorerExtensionEnabled setter calls it so.
        ExplorerExtensionManager.Install("OffShoot", "OffShoot.exe", "offshoot://");

        Assert.True(ExplorerExtensionManager.IsInstalled());
        foreach (var (key, arguments) in entries)
        {
            Assert.Equal(exe + arguments, StandInRegistry.GetValue(SHELL + key + @"\command", ""));
            Assert.Equal(exe + ",0", StandInRegistry.GetValue(SHELL + key, "Icon"));
        }
        Assert.Equal("Player", StandInRegistry.GetValue(SHELL + @"Directory\shell\Set as source", "MultiSelectmodel"));
        Assert.Equal("Single", StandInRegistry.GetValue(SHELL + @"Directory\shell\Set as destination", "MultiSelectModel"));

        ExplorerExtensionManager.Uninstall();

        Assert.False(ExplorerExtensionManager.IsInstalled());
        foreach (var (key, _) in entries)
            Assert.Null(StandInRegistry.GetValue(SHELL + key, "Icon"));
    }

    #endregion
}
