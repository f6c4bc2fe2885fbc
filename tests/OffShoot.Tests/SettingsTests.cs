/*
 * Checks the settings provider against a registry file private to the test process. Values are
 * written through the shared SettingProvider.Instance and read back through a separate provider
 * made by reflection, so the read does not go through the shared instance. Tests that change a
 * value save it first and restore or delete it in a finally block. A module initializer sets the
 * registry file path before the tests run. Other tests cover a localized lookup, the errors for
 * unknown names and wrong types, and moving roaming data from a folder of an earlier name into the
 * current one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Localization;
using OffShootSettings;
using Resources.Types;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// Points the registry stand-in at a file of this test run, so that no test reads or writes the user's settings.
/// </summary>
internal static class RegistryFileOfTestRun
{
    /// <summary>
    /// A module initializer runs when the test assembly is loaded, before its other code, so every
    /// provider made later sees the variable. A value already set is kept. Otherwise the file goes
    /// in a temp folder named after the process id, for example process 4242 uses
    /// offshoot-tests-4242/registry.json, so concurrent runs do not share one file.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OFFSHOOT_REGISTRY_FILE")))
            Environment.SetEnvironmentVariable("OFFSHOOT_REGISTRY_FILE",
                Path.Combine(Path.GetTempPath(), $"offshoot-tests-{Environment.ProcessId}", "registry.json"));
    }
}

public class SettingsTests
{
    /// <summary>
    /// CreateInstance with nonPublic true also reaches a non-public parameterless constructor. It
    /// gives a provider separate from the shared Instance.
    /// </summary>
    private static SettingProvider FreshProvider() => (SettingProvider)Activator.CreateInstance(typeof(SettingProvider), true);

    [Fact]
    public void ValueSetThroughTheProviderReadsBackThroughAFreshProvider()
    {
        // Saved so the finally can put it back. ScratchProject is the flat key of the Project
        // detail of the Scratch setting, which is why the second assertion can read the same value
        // through GetSetting("Scratch").
        var before = SettingProvider.Instance.GetValue<string>("ScratchProject");
        var project = "Project " + Guid.NewGuid();
        try
        {
            SettingProvider.Instance.SetValue("ScratchProject", project);

            Assert.Equal(project, FreshProvider().GetValue<string>("ScratchProject"));
            Assert.Equal(project, FreshProvider().GetSetting("Scratch").GetValue<string>("Project"));
        }
        finally
        {
            SettingProvider.Instance.SetValue("ScratchProject", before);
        }
    }

    [Fact]
    public void SettingClassDefaultComesBackWhenNothingIsStored()
    {
        SettingProvider.Instance.SetValue("ScratchTimeline", "{Clip Name}");
        // Stores a value and then deletes it, so nothing is stored. A fresh provider must then
        // fall back to the setting class's default, {Source Name}, not to the deleted {Clip Name}.
        SettingProvider.Instance.DeleteValue("ScratchTimeline");

        Assert.Equal("{Source Name}", FreshProvider().GetValue<string>("ScratchTimeline"));
    }

    [Fact]
    public void UnknownDetailRaisesTheArgumentErrorOfItsSettingClass()
    {
        // The flat key splits into the setting Checkpoint and the detail NoSuchDetail. The exact
        // message text is asserted, and it names only the detail.
        var error = Assert.Throws<ArgumentException>(() => SettingProvider.Instance.GetValue<bool>("CheckpointNoSuchDetail"));

        Assert.Equal("Setting Detail: NoSuchDetail does not exists", error.Message);
    }

    [Fact]
    public void LocalizedStringIsLookedUp()
    {
        Assert.Equal("Cancel", Localized.AlertCancel);
    }

    [Fact]
    public void EnumStoredAsIntRoundTrips()
    {
        var before = SettingProvider.Instance.GetValue<VerificationMode>("CheckpointAutoEnabledMode");
        try
        {
            // Written as the enum and read back as the enum by a fresh provider, which tests the
            // conversion to and from the stored form.
            SettingProvider.Instance.SetValue("CheckpointAutoEnabledMode", VerificationMode.BACKUP);

            Assert.Equal(VerificationMode.BACKUP, FreshProvider().GetValue<VerificationMode>("CheckpointAutoEnabledMode"));
        }
        finally
        {
            SettingProvider.Instance.SetValue("CheckpointAutoEnabledMode", before);
        }
    }

    [Fact]
    public void BoolStoredAsDWordReadsBackAsBool()
    {
        var before = SettingProvider.Instance.GetValue<bool>("SessionVariableReviewVisible");
        try
        {
            // Writes the opposite of the current value so the read-back must differ from what was
            // there. The finally deletes the value instead of restoring it, so the setting returns
            // to its default, not to the value read before.
            SettingProvider.Instance.SetValue("SessionVariableReviewVisible", !before);

            Assert.Equal(!before, FreshProvider().GetValue<bool>("SessionVariableReviewVisible"));
        }
        finally
        {
            SettingProvider.Instance.DeleteValue("SessionVariableReviewVisible");
        }
    }

    [Fact]
    public void FlatKeyGoesToTheSettingItStartsWith()
    {
        // "SidecarMHL" is the MHL detail of Sidecar, apart from the MHL setting.
        var mhlType = SettingProvider.Instance.GetValue<MHLType>("MHL");
        var before = SettingProvider.Instance.GetValue<bool>("SidecarMHL");
        try
        {
            SettingProvider.Instance.SetValue("SidecarMHL", !before);

            Assert.Equal(!before, SettingProvider.Instance.GetSetting("Sidecar").GetValue<bool>("MHL"));
            Assert.Equal(mhlType, SettingProvider.Instance.GetValue<MHLType>("MHL"));
        }
        finally
        {
            SettingProvider.Instance.SetValue("SidecarMHL", before);
        }
    }

    [Fact]
    public void SetValueTellsPropertyChangedWithTheFlatKey()
    {
        // A fresh provider keeps handlers on the shared instance out of the test. SetValue raises
        // PropertyChanged with the flat key and DeleteValue raises none, so the list holds exactly
        // one entry.
        var provider = FreshProvider();
        var changed = new List<string>();
        provider.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

        provider.SetValue("ScratchGroup", "{YYYY}");
        provider.DeleteValue("ScratchGroup");

        Assert.Equal(new[] { "ScratchGroup" }, changed);
    }

    [Fact]
    public void UnknownSettingOrWrongTypeIsRefused()
    {
        Assert.Throws<ArgumentException>(() => SettingProvider.Instance.GetValue<string>("NoSuchSettingPattern"));
        Assert.Throws<ArgumentException>(() => SettingProvider.Instance.GetSetting("NoSuchSetting"));
        // Setting a string on CheckpointEnabled is refused with NotSupportedException, a different
        // exception from the ArgumentException raised for unknown names.
        Assert.Throws<NotSupportedException>(() => SettingProvider.Instance.SetValue("CheckpointEnabled", "yes"));
    }

    [Fact]
    public void RoamingDataOfTheEarlierNameJoinsTheCurrentFolderThatHoldsTheSameNamesKeepingItsFiles()
    {
        var root = Directory.CreateTempSubdirectory("offshoot-roaming-").FullName;
        try
        {
            // Creates any missing parent folders, then writes the text to the path under root.
            void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))); File.WriteAllText(Path.Combine(root, path), text); }
            // Both Legacy and Current hold the preset p and x.txt; only Legacy holds q. After
            // migration the Current copies win where names collide, Legacy-only files are moved
            // in, the Legacy folder is gone, and the link callback has been called.
            Write(Path.Combine("Legacy", "Presets", "p.hedge"), "old");
            Write(Path.Combine("Legacy", "Presets", "q.hedge"), "only old");
            Write(Path.Combine("Legacy", "x.txt"), "old");
            Write(Path.Combine("Current", "Presets", "p.hedge"), "new");
            Write(Path.Combine("Current", "x.txt"), "new");
            var junction = false;

            // Takes the root, the old and new folder names, a link callback that here only records
            // the call, and a path predicate that here always answers false.
            new RoamingDataMigrator(root, "Legacy", "Current", (link, target) => junction = true, path => false).Migrate();

            Assert.True(junction);
            Assert.False(Directory.Exists(Path.Combine(root, "Legacy")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "Current", "Presets", "p.hedge")));
            Assert.Equal("only old", File.ReadAllText(Path.Combine(root, "Current", "Presets", "q.hedge")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "Current", "x.txt")));
        }
        finally
        {
            // Deletes the temp tree recursively whether or not the assertions passed.
            Directory.Delete(root, true);
        }
    }
}
