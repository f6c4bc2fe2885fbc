/*
 * Checks where EventLogsProvider's script events stop: an event with a script assigned through its
 * EventScript setting logs one refusal message instead of running the script, because the Pro
 * option is off without a licence. ProviderLog attaches a log4net MemoryAppender to the provider's
 * logger so a test can count those messages. The events come from direct calls, from an engine
 * transfer or from drive detection. Tests write to the shared SettingProvider.Instance and restore
 * an empty script and disabled scripting in finally blocks, the state the last test expects.
 */
using EventLogging;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using OffShootSettings;
using Resources.Types;
using System.Reflection;
using Xunit;

namespace OffShoot.Tests
{
    /// <summary>
    /// Script events of EventLogging: a user script assigned to an event runs only when scripting is allowed
    /// and the Pro option is allowed by the licence, which is refused here. Some are raised by the
    /// engine's transfers, so these tests take their turn with the engine's.
    /// </summary>
    [Collection("Engine")]
    public class EventLoggingTests : EngineTestBase
    {
        public EventLoggingTests() : base("events")
        {
        }

        /// <summary>
        /// Tests compare whole log messages with this text, so a change in the provider's wording
        /// must be made here as well.
        /// </summary>
        private const string NotApproved = "Running scripts was not approved";

        /// <summary>
        /// Collects the messages the event provider logs while the test runs.
        /// </summary>
        private sealed class ProviderLog : IDisposable
        {
            /// <summary>
            /// The provider's named logger, taken from the repository that serves the provider's
            /// assembly, so the appender sees what EventLogsProvider writes.
            /// </summary>
            private readonly Logger _logger;
            private readonly MemoryAppender _appender = new MemoryAppender();

            public ProviderLog()
            {
                // Cast to Hierarchy because its loggers are Logger objects, which accept appenders
                // and a level directly.
                var repository = (Hierarchy)LogManager.GetRepository(typeof(EventLogsProvider).Assembly);
                // The appender only hears messages if this name, the provider type's full name, is
                // the logger name the provider writes under.
                _logger = (Logger)repository.GetLogger(typeof(EventLogsProvider).FullName);
                _appender.ActivateOptions();
                _logger.AddAppender(_appender);
                _logger.Level = Level.All;
                // A Hierarchy that is not marked configured treats logging as disabled, so without
                // this no message would reach the appender when no configuration was loaded.
                repository.Configured = true;
            }

            /// <summary>
            /// Builds a new array of rendered texts on each read, so the polling loops below see
            /// messages as they arrive.
            /// </summary>
            public string[] Messages => _appender.GetEvents().Select(e => e.RenderedMessage).ToArray();

            public void Dispose() => _logger.RemoveAppender(_appender);
        }

        /// <summary>
        /// A script that leaves a marker file when it runs.
        /// </summary>
        private static (string script, string marker) WriteMarkerScript()
        {
            // A new Guid per call gives every test its own folder, so one test's marker cannot
            // make another test's check fail.
            var folder = Path.Combine(Path.GetTempPath(), "offshoot-events-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            var marker = Path.Combine(folder, "ran.txt");
            var script = Path.Combine(folder, "on_source.py");
            // A one-line Python script that writes the marker; the marker existing afterwards is
            // the only sign the script ran.
            File.WriteAllText(script, $"open(r'{marker}', 'w').write('ran')\n");
            return (script, marker);
        }

        [Fact]
        public void SourceAddedWithScriptAndScriptingAllowedStopsAtTheProOptionGate()
        {
            var (script, marker) = WriteMarkerScript();
            SettingProvider.Instance.SetValue("EventScriptSourceAdded", script);
            SettingProvider.Instance.SetValue("EventScriptAllowScripting", true);
            try
            {
                // With the Pro option off, the refusal comes from that gate even though scripting
                // is allowed.
                Assert.False(SettingProvider.Instance.AllowProOption);

                using (var log = new ProviderLog())
                {
                    // The refusal is asserted right after the call returns, so the provider must
                    // log it synchronously.
                    EventLogsProvider.Instance.SourceAdded("CARD_A", new[] { "/media/CARD_A" });

                    Assert.Contains(NotApproved, log.Messages);
                }
                // Half a second for a script that was started anyway to write its marker before
                // its absence is checked.
                Thread.Sleep(500);
                Assert.False(File.Exists(marker));
            }
            finally
            {
                SettingProvider.Instance.SetValue("EventScriptSourceAdded", string.Empty);
                SettingProvider.Instance.SetValue("EventScriptAllowScripting", false);
            }
        }

        [Fact]
        public void ScriptingNotAllowedIsRefusedAndNoScriptAssignedNeverReachesTheGate()
        {
            var (script, marker) = WriteMarkerScript();
            SettingProvider.Instance.SetValue("EventScriptCheckpointIssue", script);
            try
            {
                using (var log = new ProviderLog())
                {
                    // A script is assigned, but scripting is off (its default).
                    EventLogsProvider.Instance.CheckpointIssue("/media/CARD_A/Clips/a.mov");
                    // Assert.Single with a value needs exactly one message equal to it, so a
                    // second refusal would fail here.
                    Assert.Single(log.Messages, NotApproved);

                    // No script is assigned to this event: it returns before the gate.
                    EventLogsProvider.Instance.AppStarted();
                    Assert.Single(log.Messages, NotApproved);
                }
                Assert.False(File.Exists(marker));
            }
            finally
            {
                SettingProvider.Instance.SetValue("EventScriptCheckpointIssue", string.Empty);
            }
        }

        [Fact]
        public void TransferRaisesTransfersAddedAndTheDiskBusyAndIdleEventsUpToTheGate()
        {
            var (script, _) = WriteMarkerScript();
            // The final equality expects exactly one refusal per listed event, so an event raised
            // twice or an extra refusal would fail it.
            var events = new[] { "TransfersAdded", "DiskBusy", "DiskIdle", "AllDisksIdle" };
            foreach (var scriptEvent in events)
            {
                SettingProvider.Instance.SetValue("EventScript" + scriptEvent, script);
            }
            SettingProvider.Instance.SetValue("EventScriptAllowScripting", true);
            try
            {
                using (var log = new ProviderLog())
                {
                    // Card and destination are on one disk: it is busy once and idle once.
                    var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card("CARD_E") })[0];
                    _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst") });
                    _engine.Transfer();
                    WaitForTransfers(source, 1);

                    // Events may still be logged after the transfer is awaited, so this polls up
                    // to five seconds for four messages; the next assert then requires exactly
                    // four, all refusals.
                    Assert.True(SpinWait.SpinUntil(() => log.Messages.Length >= events.Length, 5000));
                    Assert.Equal(Enumerable.Repeat(NotApproved, events.Length), log.Messages);
                }
            }
            finally
            {
                foreach (var scriptEvent in events)
                {
                    SettingProvider.Instance.SetValue("EventScript" + scriptEvent, string.Empty);
                }
                SettingProvider.Instance.SetValue("EventScriptAllowScripting", false);
            }
        }

        [Fact]
        public void ADiskUnpluggedAndPluggedInRaisesDiskRemovedAndDiskAddedUpToTheGate()
        {
            var (script, _) = WriteMarkerScript();
            SettingProvider.Instance.SetValue("EventScriptDiskAdded", script);
            SettingProvider.Instance.SetValue("EventScriptDiskRemoved", script);
            SettingProvider.Instance.SetValue("EventScriptAllowScripting", true);
            try
            {
                // Drives are loaded before the log is attached, so anything logged while loading
                // them is not counted.
                _engine.LoadDrives(true);
                using (var log = new ProviderLog())
                {
                    // Through the drive detector's stand-in: /dev/shm goes, then comes back.
                    File.WriteAllText(UnpluggedFile, "/dev/shm" + Environment.NewLine);
                    // Each step waits up to ten seconds for exactly one more message, so removal
                    // and addition are each seen before the next step starts.
                    Assert.True(SpinWait.SpinUntil(() => log.Messages.Length == 1, 10000));
                    File.Delete(UnpluggedFile);
                    Assert.True(SpinWait.SpinUntil(() => log.Messages.Length == 2, 10000));
                    Assert.Equal(new[] { NotApproved, NotApproved }, log.Messages);
                }
            }
            finally
            {
                // Deleted again in case an assert failed while the path was still listed;
                // File.Delete does not throw when the file is absent.
                File.Delete(UnpluggedFile);
                SettingProvider.Instance.SetValue("EventScriptDiskAdded", string.Empty);
                SettingProvider.Instance.SetValue("EventScriptDiskRemoved", string.Empty);
                SettingProvider.Instance.SetValue("EventScriptAllowScripting", false);
            }
        }

        [Fact]
        public void EveryStateATransferEndsInHasItsLabelForScripts()
        {
            // ConvertState is private and takes the status as its string name, so it is called
            // through reflection with status.ToString().
            var convertState = typeof(EventLogsProvider).GetMethod("ConvertState", BindingFlags.NonPublic | BindingFlags.Instance);
            // Statuses pair with labels by position: Completed and Rolled_Back both give Success,
            // Aborted gives Stopped, COMPLETED_WITH_WARNINGS gives Warnings.
            var labels = new[] { JobStatus.Completed, JobStatus.Rolled_Back, JobStatus.COMPLETED_WITH_WARNINGS, JobStatus.LIMITED, JobStatus.Aborted, JobStatus.FAILED, JobStatus.CANCELED }
                .Select(status => (string)convertState.Invoke(EventLogsProvider.Instance, new object[] { status.ToString() }));

            Assert.Equal(new[] { "Success", "Success", "Warnings", "Limited", "Stopped", "Failed", "Canceled" }, labels);
        }

        [Fact]
        public void EverySupportedEventHasAScriptSettingThatItsHandlerReads()
        {
            var events = EventLogsProvider.Instance.GetSupportedEvents();

            Assert.Equal(10, events.Count);
            foreach (var scriptEvent in events)
            {
                Assert.False(string.IsNullOrEmpty(scriptEvent.Name));
                // The EventScript prefix plus the event's Setting must name a string setting that
                // reads as empty here, the state the other tests restore.
                Assert.Equal(string.Empty, SettingProvider.Instance.GetValue<string>("EventScript" + scriptEvent.Setting));
            }
        }
    }
}
