/*
 * Tests the app's jobs outside its windows: the Explorer menu's registry entries, turning
 * automation URLs and JSON into typed commands, passing arguments from a second instance over a
 * named pipe, the images embedded in Core's resources, the localized keys the XAML uses, and the
 * media engine's idle state. Internal types of OffShoot.Core and CommandAutomation are reached by
 * reflection through StandInRegistry and Automation, so the tests run the same code the app runs.
 * AppTransferRestartTests sits in the "Engine" collection, so xUnit does not run it in parallel
 * with the other tests that drive the one engine instance, and it empties the engine's nodes
 * before and after its test.
 */
using System.Reflection;
using CommandAutomation;
using ExplorerExtension;
using FenleNex.Win.SharedDependencies.Utilities.ProcessCommunication;
using OffShootSettings;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// The registry stand-in of OffShoot.Core (internal there), reached by reflection so that its file lock is shared.
/// </summary>
internal static class StandInRegistry
{
    /// <summary>
    /// GetType with true throws when the type is missing, so a renamed type makes every use fail at
    /// type initialization instead of giving null later.
    /// </summary>
    private static readonly Type _registry = typeof(SettingProvider).Assembly.GetType("Microsoft.Win32.Registry", true);
    private static readonly Type _kind = typeof(SettingProvider).Assembly.GetType("Microsoft.Win32.RegistryValueKind", true);

    /// <summary>
    /// Null when the key is missing.
    /// </summary>
    public static object GetValue(string keyName, string valueName) =>
        _registry.GetMethod("GetValue", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [keyName, valueName, null]);

    /// <summary>
    /// The kind argument is built with Enum.ToObject because its enum type is known only through
    /// reflection.
    /// </summary>
    public static void SetString(string keyName, string valueName, string value) =>
        _registry.GetMethod("SetValue", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [keyName, valueName, value, Enum.ToObject(_kind, 1)]);
}

/// <summary>
/// CommandAutomation's parsers (internal ExtensionMethods), as CommandAutomationProvider.AddCommands calls them once it has taken the
/// protocol off an argument. The provider itself holds its owner window (a WPF DependencyObject), so it can not be
/// created where WPF does not run; its static hand-off to the running instance can.
/// </summary>
internal static class Automation
{
    private static readonly Type _extensionMethods = typeof(Command).Assembly.GetType("CommandAutomation.ExtensionMethods", true);

    public static List<Command> Single(string command) => Invoke("SingleToCommandList", command);

    public static List<Command> Json(string json) => Invoke("JsonToCommandList", json);

    /// <summary>
    /// MethodInfo.Invoke wraps whatever the parser throws in a TargetInvocationException;
    /// rethrowing the inner exception lets the tests assert on the parser's own exception types.
    /// </summary>
    private static List<Command> Invoke(string method, string argument)
    {
        try
        {
            return (List<Command>)_extensionMethods.GetMethod(method, BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [argument]);
        }
        catch (TargetInvocationException exception)
        {
            throw exception.InnerException!;
        }
    }
}

/// <summary>
/// The app's jobs below its windows: the Explorer menu (ExplorerExtension) and automation (CommandAutomation).
/// </summary>
public class AppTests
{
    /// <summary>
    /// The menu keys in entries are relative to this prefix, e.g. SHELL + @"Directory\shell\Set as
    /// destination" + @"\command".
    /// </summary>
    private const string SHELL = @"HKEY_CURRENT_USER\SOFTWARE\Classes\";

    #region Explorer menu

    [Fact]
    public void ExplorerMenuInstallWritesTheAutomationCommandsAndUninstallRemovesThem()
    {
        // The trailing separator is needed because exe is made by plain concatenation; the space
        // in the folder name is why the expected command quotes the whole exe path.
        var installationPath = Path.Combine(Path.GetTempPath(), "OffShoot Install") + Path.DirectorySeparatorChar;
        StandInRegistry.SetString(@"HKEY_CURRENT_USER\SOFTWARE\OffShoot", "InstallationPath", installationPath);
        var exe = $"\"{installationPath}OffShoot.exe\"";
        // Each pair is a key under SHELL and the text expected after the quoted exe; "*" keys are
        // the menu for files, "Directory" for folders, and "Directory\Background" for a folder's
        // empty area.
        var entries = new[]
        {
            (@"*\shell\Copy ", " \"offshoot://copyToClipboard?path=\"%v\"\"&showOffShoot=False"),
            (@"*\shell\Set as source", " \"offshoot://setContextSource?path=\"%v\"\""),
            (@"Directory\shell\Copy to clipboard", " \"offshoot://copyToClipboard?path=\"%v\"\"&showOffShoot=False"),
            (@"Directory\shell\Paste from clipboard", " \"offshoot://pasteFromClipboard?path=\"%v\"\""),
            (@"Directory\shell\Set as source", " \"offshoot://setContextSource?path=\"%v\"\""),
            (@"Directory\shell\Set as destination", " \"offshoot://setDestination?path=\"%v\"\""),
            (@"Directory\Background\shell\Set as destination", " \"offshoot://setDestination?path=\"%v\"\""),
        };

        // The settings dialog's ExplorerExtensionEnabled setter calls it so.
        ExplorerExtensionManager.Install("OffShoot", "OffShoot.exe", "offshoot://");

        Assert.True(ExplorerExtensionManager.IsInstalled());
        // For every key, the command's default value (value name "") must be exe + arguments, and
        // Icon must be exe + ",0", the exe's first icon.
        foreach (var (key, arguments) in entries)
        {
            Assert.Equal(exe + arguments, StandInRegistry.GetValue(SHELL + key + @"\command", ""));
            Assert.Equal(exe + ",0", StandInRegistry.GetValue(SHELL + key, "Icon"));
        }
        // As Explorer runs it for a folder: %v is the folder, the quotes only group the argument,
        // and the app takes the protocol off before parsing.
        var setDestination = ((string)StandInRegistry.GetValue(SHELL + @"Directory\shell\Set as destination\command", ""))
            .Substring(exe.Length).Replace("%v", "/backup").Replace("\"", "").Trim();
        Assert.Equal("/backup", Assert.IsType<SetDestination>(Assert.Single(Automation.Single(setDestination.Substring("offshoot://".Length)))).path);
        // "Player" lets Explorer hand over a selection of many items, while "Set as destination"
        // takes one folder ("Single").
        Assert.Equal("Player", StandInRegistry.GetValue(SHELL + @"Directory\shell\Set as source", "MultiSelectmodel"));
        Assert.Equal("Single", StandInRegistry.GetValue(SHELL + @"Directory\shell\Set as destination", "MultiSelectModel"));

        ExplorerExtensionManager.Uninstall();

        Assert.False(ExplorerExtensionManager.IsInstalled());
        // Checking only Icon per key is enough, because StandInRegistry.GetValue gives null once
        // the key is gone.
        foreach (var (key, _) in entries)
            Assert.Null(StandInRegistry.GetValue(SHELL + key, "Icon"));
    }

    #endregion

    #region Automation

    [Fact]
    public void AutomationUrlsBecomeTheTypedCommandsWithTheirParameters()
    {
        // Query values are percent-decoded (%2F to "/", %20 to a space), and list parameters are
        // JSON arrays inside the query.
        var transfer = Assert.IsType<Transfer>(Assert.Single(Automation.Single(
            "transfer?sourcePaths=[\"%2Fcards%2FA001\",\"%2Fcards%2FA002\"]&destinationPaths=[\"%2Fbackup\"]&label=Day%201")));
        Assert.Equal(new[] { "/cards/A001", "/cards/A002" }, transfer.sourcePaths);
        Assert.Equal(new[] { "/backup" }, transfer.destinationPaths);
        Assert.Equal("Day 1", transfer.label);

        // restartTransfer is told from restart, setContextSource from setSource, by their order.
        Assert.Equal("5d1c", Assert.IsType<RestartTransfer>(Assert.Single(Automation.Single("restartTransfer?id=5d1c"))).id);
        Assert.IsType<Restart>(Assert.Single(Automation.Single("restart")));
        // The quotes around the path value are gone from the parsed path.
        Assert.Equal("/cards/A001", Assert.IsType<SetContextSource>(Assert.Single(Automation.Single("setContextSource?path=\"/cards/A001\""))).path);
        // Reset.type is a list, so one value becomes a one-element array.
        Assert.Equal(new[] { "Sources" }, Assert.IsType<Reset>(Assert.Single(Automation.Single("reset?type=Sources"))).type);
        Assert.Equal(7, Assert.IsType<Setincrementer>(Assert.Single(Automation.Single("setIncrementer?incrementer=7"))).incrementer);
        Assert.Equal("license", Assert.IsType<OpenSettings>(Assert.Single(Automation.Single("openSettings?tab=license"))).path);

        // Each list element is an object keyed by a command name; the {"token":"t"} element yields
        // no command, so five elements give four commands.
        var commands = Automation.Json("[{\"setSource\":{\"paths\":[\"/cards/A001\"],\"label\":\"A\"}},{\"token\":\"t\"},{\"setDestination\":{\"path\":\"/backup\"}},{\"addTransfers\":{}},{\"quit\":{}}]");
        Assert.Collection(commands,
            command => Assert.Equal(new[] { "/cards/A001" }, Assert.IsType<SetSource>(command).paths),
            command => Assert.Equal("/backup", Assert.IsType<SetDestination>(command).path),
            command => Assert.IsType<Addtransfers>(command),
            command => Assert.IsType<Quit>(command));
    }

    [Fact]
    public void MalformedAutomationIsRejectedAsTheParsersRejectIt()
    {
        // AddCommands catches these and drops every queued command.
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => Automation.Json("[{\"setSource\":{\"paths\":[\"/cards"));
        // A setSource URL without paths fails with NullReferenceException rather than with a parse
        // error.
        Assert.Throws<NullReferenceException>(() => Automation.Single("setSource?label=A"));
        Assert.Throws<FormatException>(() => Automation.Single("setIncrementer?incrementer=seven"));
        // An unknown command, or an unknown entry of a list, gives nothing.
        Assert.Empty(Automation.Single("formatDisk?path=/"));
        // Neither an unknown command nor a bare string entry throws; both are left out of the
        // result.
        Assert.Empty(Automation.Json("[{\"formatDisk\":{}}, \"setSource\"]"));
    }

    [Fact]
    public void ASecondInstanceHandsItsArgumentsToTheFirstOverThePipe()
    {
        // The pipe's handler runs on another thread; TaskCompletionSource hands its text to the
        // test thread, and TrySetResult ignores any later request instead of throwing.
        var received = new TaskCompletionSource<string>();
        // The first instance listens as CommandAutomationProvider's constructor does.
        var firstInstance = new NamedPipe<string>("OffShoot");
        firstInstance.OnRequest += arguments => received.TrySetResult(arguments);
        firstInstance.Start();

        CommandAutomationProvider.SendArgumentsToRunningInstance("offshoot://setDestination?path=\"/backup\"");

        // Wait gives false after 10 seconds, so a lost message fails the test instead of hanging
        // it.
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("offshoot://setDestination?path=\"/backup\"", received.Task.Result);
        // With the protocol taken off, the text that came over the pipe parses the same as the
        // command-line argument would.
        Assert.Equal("/backup", Assert.IsType<SetDestination>(Assert.Single(Automation.Single(received.Task.Result.Substring("offshoot://".Length)))).path);
    }

    #endregion

    #region Resources

    [Fact]
    public void TheStorageBrowsersDefaultIconsAreImagesInCoresResources()
    {
        // IconLoader loads pack://application:,,,/OffShoot.Core;component/Resources/Folder.png and File.png.
        using var resources = new System.Resources.ResourceReader(typeof(SettingProvider).Assembly.GetManifestResourceStream("OffShoot.Core.g.resources")!);
        // Keys in WPF's g.resources are lower-case paths, which is why the names below are
        // "resources/folder.png" and not "Resources/Folder.png".
        var images = resources.Cast<System.Collections.DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => entry.Value);
        foreach (var name in new[] { "resources/folder.png", "resources/file.png" })
        {
            var image = new byte[8];
            Assert.Equal(8, ((Stream)images[name]!).Read(image, 0, 8));
            // The first eight bytes must be the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, image);
        }
    }


    [Fact]
    public void EveryLocalizedKeyTheXamlUsesHasItsText()
    {
        // {lex:Loc Key} reads the text through Localized's ResourceManager; a missing key shows as its raw name.
        var xaml = Directory.GetFiles(ReportTests.RepositoryRoot(), "*.xaml", SearchOption.AllDirectories)
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}") && !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));
        // The optional "Key=" group lets both "{lex:Loc Key=MenuEditLabel}" and "{lex:Loc
        // MenuEditLabel}" yield "MenuEditLabel".
        var keys = xaml.SelectMany(file => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"\{lex:Loc (?:Key=)?(\w+)").Select(match => match.Groups[1].Value))
            .Distinct().ToList();

        // Without this check, a search that found no files or keys would let the next assertion
        // pass with nothing checked.
        Assert.Contains("MenuEditLabel", keys);
        // Comparing against an empty array puts the missing keys in the failure message.
        Assert.Equal(Array.Empty<string>(), keys.Where(key => Localization.Localized.ResourceManager.GetString(key) == null));
    }
    #endregion

    #region Media engine

    [Fact]
    public async Task WithoutAMediaEngineLocationTheEngineCountsAsNotInstalledAndIsNotStarted()
    {
        // MainWindow asks so at start; the location has no value in this source.
        var mediaEngine = MediaEngine.MediaEngineProvider.Instance;

        Assert.False(mediaEngine.MediaEngineInstalled);
        Assert.False(await mediaEngine.IsMediaEngineRunning());
        Assert.Equal(MediaEngine.API.InitializationState.IDLE, mediaEngine.InitializationState);
    }

    #endregion
}

/// <summary>
/// The redo of an ended transfer (TransferEntity's redo button and the restartTransfer command), on the engine
/// instance the engine tests share, so in their collection.
/// </summary>
[Collection("Engine")]
public class AppTransferRestartTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "offshoot-app-" + Guid.NewGuid().ToString("N"));
    private readonly BusinessLogic.Engine.LANRINIAEngineProvider _engine = BusinessLogic.Engine.LANRINIAEngineProvider.Instance;

    public AppTransferRestartTests()
    {
        _engine.ResetNodes();
    }

    public void Dispose()
    {
        _engine.ResetNodes();
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Polls every 50 ms for up to 60 s, looking the transfer up by Identifier each time, because a
    /// restart puts a new object under the same Identifier.
    /// </summary>
    private IBusinessLogic.Entities.Job.ITransfer WaitForEnd(Guid identifier)
    {
        var deadline = DateTime.Now.AddSeconds(60);
        IBusinessLogic.Entities.Job.ITransfer transfer;
        do
        {
            Thread.Sleep(50);
            transfer = _engine.Transfers.OfType<IBusinessLogic.Entities.Job.ITransfer>().SingleOrDefault(job => job.Identifier == identifier);
        }
        while (transfer?.EndTime == null && DateTime.Now < deadline);

        Assert.NotNull(transfer?.EndTime);
        return transfer;
    }

    [Fact]
    public void AnAbortedTransferRunsAgainAndACompletedOneDoesNot()
    {
        var card = Path.Combine(_root, "CARD");
        Directory.CreateDirectory(Path.Combine(card, "sub"));
        // 100000 bytes with the pattern i mod 256, so the copy can be compared byte for byte
        // later.
        File.WriteAllBytes(Path.Combine(card, "A001.mov"), Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(card, "sub", "A002.wav"), "sound");
        var destination = Path.Combine(_root, "dst");
        Directory.CreateDirectory(destination);
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });

        // The clip is held open by another program, so the first run ends aborted.
        IBusinessLogic.Entities.Job.ITransfer aborted;
        // FileShare.None keeps the copy from opening the clip, and the wait sits inside the using,
        // so the lock lasts through the whole first run.
        using (new FileStream(Path.Combine(card, "A001.mov"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            _engine.Transfer();
            aborted = WaitForEnd(_engine.Transfers.OfType<IBusinessLogic.Entities.Job.ITransfer>().Single(job => job.SourceNode.Identifier == source.Identifier).Identifier);
        }
        Assert.Equal(Resources.Types.JobStatus.Aborted, aborted.Status);
        Assert.True(aborted.RestartPossible);
        Assert.False(aborted.TransferInProgress);

        Assert.True(_engine.RestartTransfer(aborted.Identifier));

        var rerun = WaitForEnd(aborted.Identifier);
        // The rerun is a new transfer object that keeps the aborted one's Identifier.
        Assert.NotSame(aborted, rerun);
        Assert.Equal(Resources.Types.JobStatus.Completed, rerun.Status);
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, "A001.mov")), File.ReadAllBytes(Path.Combine(rerun.FinalDestinationRoot, "A001.mov")));
        Assert.False(rerun.RestartPossible);
        // RestartTransfer gives false for a completed transfer and for an Identifier the engine
        // does not know.
        Assert.False(_engine.RestartTransfer(rerun.Identifier));
        Assert.False(_engine.RestartTransfer(Guid.NewGuid()));
    }
}
