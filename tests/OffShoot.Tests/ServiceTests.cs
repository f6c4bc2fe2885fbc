/*
 * Exercises the service's two drive-vendor managers, RalleLor and IXDEFEN, end to end through a
 * Worker that ServiceWorkerFixture starts once for the test class and stops when the fixture is
 * disposed. Each test reaches the managers through ServiceProvider.Instance and usually calls
 * GetDevicesAsync first, so the manager's device list is filled before it asks for features,
 * health checks, sanitize, eject or firmware updates. Results that arrive as events are captured
 * by a handler attached before the call and removed in a finally block, so a failing assertion
 * leaves no handler on the shared managers. The fixture also sends the Worker's log4net events
 * into a MemoryAppender, which the unknown-message test searches. ConnectTests checks that
 * creating the Connect client leaves the hardware id as it was.
 */
using BusinessLogic.Engine;
using FenleNex.Win.SharedDependencies.Connect;
using FenleNex.Win.SharedDependencies.Utilities.Hardware;
using IBusinessLogic.Entities.Storage;
using IXDEFEN;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging.Abstractions;
using Service;
using Service.DriveVendors.IXDEFEN;
using Service.DriveVendors.RalleLor;
using System.Globalization;
using Xunit;

namespace OffShoot.Tests
{
    /// <summary>
    /// Starts the service's Worker once, as Program.cs wires it, on its own pipe "OffShootService",
    /// with the stand-ins beside the test binaries (stubs/: refreshprodll.conf lists readers E: and
    /// F:, ixdefen-cards.conf maps the volume "/" to an IXDEFEN card).
    /// </summary>
    public sealed class ServiceWorkerFixture : IDisposable
    {
        public Worker Worker { get; }
        /// <summary>
        /// Keeps every event the Worker's logger writes for the whole life of the fixture, so
        /// events from earlier tests are still in it; tests search it by rendered message.
        /// </summary>
        public MemoryAppender WorkerLog { get; } = new MemoryAppender();

        public ServiceWorkerFixture()
        {
            // Configures log4net in code. The logger named after Worker's full type name gets
            // Level.All and the memory appender, and Configured is set to true so that the
            // hierarchy counts as configured and passes events on to appenders.
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var workerLogger = (Logger)hierarchy.GetLogger(typeof(Worker).FullName);
            workerLogger.Level = log4net.Core.Level.All;
            workerLogger.AddAppender(WorkerLog);
            hierarchy.Configured = true;

            // The Worker gets a NullLogger, so its Microsoft.Extensions log calls are discarded;
            // only what it writes through log4net reaches WorkerLog.
            Worker = new Worker(NullLogger<Worker>.Instance);
            // Blocks on StartAsync because a constructor cannot await, and the pipe must be served
            // before any test in the class runs.
            Worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // Stops the Worker after the last test of the class; this blocks because Dispose
            // cannot await.
            Worker.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// In the engine's collection: the drives the engine loads ask the service for their cards, which
    /// must not refresh the managers' device lists while another test reads them.
    /// </summary>
    [Collection("Engine")]
    public class ServiceTests : IClassFixture<ServiceWorkerFixture>
    {
        private readonly ServiceWorkerFixture _fixture;
        /// <summary>
        /// Both properties read ServiceProvider.Instance on every access, so every test talks to
        /// the same shared managers. The class therefore sits in the Engine collection and does not
        /// run in parallel with the other tests there.
        /// </summary>
        private static RalleLorManager RalleLor => ServiceProvider.Instance.RalleLorManager;
        private static IXDEFENManager IXDEFEN => ServiceProvider.Instance.IXDEFENManager;

        public ServiceTests(ServiceWorkerFixture fixture)
        {
            _fixture = fixture;
        }

        #region RalleLor

        [Fact]
        public async Task RalleLorGetDevicesListsTheReadersOfTheLibrary()
        {
            await RalleLor.GetDevicesAsync();

            // E: reports both flags with CFX media and F: only the second with SDC. G:, a letter
            // the library does not list, comes back unsupported rather than throwing.
            Assert.Equal(new RalleLorFeatures(true, true, RalleLorMediaType.CFX), RalleLor.GetFeatures("E:"));
            Assert.Equal(new RalleLorFeatures(false, true, RalleLorMediaType.SDC), RalleLor.GetFeatures("F:"));
            Assert.False(RalleLor.GetFeatures("G:").Supported);
        }

        [Fact]
        public async Task RalleLorHealthCheckRaisesTheEventWithTheDeviceFields()
        {
            await RalleLor.GetDevicesAsync();
            // If the event never fires, finished stays null and the first assertion after the call
            // throws.
            RalleLorHealthCheckFinishedEventArgs finished = null;
            // The event is declared with the vendor-neutral args interface, so the handler casts
            // to the RalleLor args to reach the device fields. Any other args type would throw
            // InvalidCastException inside the handler.
            EventHandler<Service.DriveVendors.Interfaces.IDriveVendorHealthCheckFinishedEventArgs> handler =
                (sender, e) => finished = (RalleLorHealthCheckFinishedEventArgs)e;
            RalleLor.HealthCheckFinished += handler;
            try
            {
                // The assertions below assume the event has fired by the time the call's task
                // completes. The finally detaches the handler even when this assertion fails.
                Assert.True(await RalleLor.HealthCheckDeviceAsync("E:"));
            }
            finally
            {
                RalleLor.HealthCheckFinished -= handler;
            }

            Assert.True(finished.Result);
            Assert.Equal(12, finished.SpareBlockCount);
            Assert.Equal(1, finished.RTBBCount);
            Assert.Equal(150, finished.AverageEraseCount);
            Assert.Equal(3000, finished.EraseCountRecommendedLimit);
            Assert.Equal(95, finished.AvailableSpare);
            Assert.Equal(5, finished.PercentageUsed);
            // Floats are compared for exact equality; 96.5 and 88 are exactly representable, so no
            // tolerance is needed.
            Assert.Equal(96.5f, finished.SpareLife);
            Assert.Equal(88f, finished.ProgrammingLife);
        }

        [Fact]
        public async Task RalleLorSanitizeSucceedsOnlyWhereTheReaderSupportsIt()
        {
            await RalleLor.GetDevicesAsync();
            // Records each SanitizeFinished result in order, so the final check proves that the
            // event fired once per call and carried the same outcome the call returned: true for
            // E:, false for F:.
            var finished = new List<bool>();
            EventHandler<bool> handler = (sender, result) => finished.Add(result);
            RalleLor.SanitizeFinished += handler;
            try
            {
                Assert.True(await RalleLor.SanitizeDeviceAsync("E:"));
                Assert.False(await RalleLor.SanitizeDeviceAsync("F:"));
            }
            finally
            {
                RalleLor.SanitizeFinished -= handler;
            }
            Assert.Equal(new[] { true, false }, finished);
        }

        [Fact]
        public async Task RalleLorEjectEjectsAListedReader()
        {
            await RalleLor.GetDevicesAsync();

            Assert.True(await RalleLor.EjectDeviceAsync("E:"));
        }

        #endregion

        #region IXDEFEN

        [Fact]
        public async Task IXDEFENGetDevicesReportsTheCardWithItsFirmwareUpdate()
        {
            await IXDEFEN.GetDevicesAsync();

            // Assert.IsType both checks the runtime type of the vendor-neutral features and
            // returns them cast to IXDEFENFeatures.
            var features = Assert.IsType<IXDEFENFeatures>(IXDEFEN.GetFeatures("/"));
            Assert.Equal(@"\\.\PHYSICALDRIVE1", features.Device.PhysicalDevice);
            Assert.Equal("IXD-CFX2-512", features.Device.Identifier);
            Assert.Equal("CFexpress Type B", features.Device.MediaType);
            Assert.Equal("1.0.0", features.Device.FirmwareVersion);
            Assert.Equal(97.5, features.Device.Health);
            // Assert.Single fails unless exactly one update tuple exists; here it goes from 1.0.0
            // to 1.1.0 with its third flag false.
            Assert.Equal(("1.0.0", "1.1.0", false), Assert.Single(features.Device.FirmwareUpdates));
        }

        [Fact]
        public async Task IXDEFENHealthCheckRaisesTheEventWithTheCardHealth()
        {
            IXDEFENHealthCheckFinishedEventArgs finished = null;
            EventHandler<Service.DriveVendors.Interfaces.IDriveVendorHealthCheckFinishedEventArgs> handler =
                (sender, e) => finished = (IXDEFENHealthCheckFinishedEventArgs)e;
            IXDEFEN.HealthCheckFinished += handler;
            try
            {
                Assert.True(await IXDEFEN.HealthCheckDeviceAsync("/"));
            }
            finally
            {
                IXDEFEN.HealthCheckFinished -= handler;
            }

            Assert.True(finished.Result);
            Assert.Equal(97.5, finished.Health);
            Assert.Equal("CFexpress Type B", finished.MediaType);
            Assert.Equal("1.0.0", finished.FirmwareVersion);
        }

        [Fact]
        public void IXDEFENHealthIsReadWithTheToolsDecimalPointWhateverTheLocale()
        {
            // Switches to German, where the comma is the decimal mark and the dot groups digits,
            // so a culture-following parse would read 97.5 as 975. The finally restores the
            // earlier culture for the tests that run later on this thread.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Calls the helper directly on this thread, the one whose culture was just
                // changed, instead of going through the manager and its pipe.
                Assert.Equal(97.5, IXDEFENHelper.HealthCheckSupportedDevice("/").Device.Health);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task IXDEFENEjectAndSanitizeRunTheToolOnTheCard()
        {
            Assert.True(await IXDEFEN.EjectDeviceAsync("/"));
            Assert.True(await IXDEFEN.SanitizeDeviceAsync("/"));
        }

        [Fact]
        public async Task IXDEFENFirmwareUpdateAppliesTheUpdateOfProfilesXml()
        {
            await IXDEFEN.GetDevicesAsync();
            // Nullable, so a missing event leaves null, which Assert.True(bool?) rejects.
            bool? finished = null;
            EventHandler<bool> handler = (sender, result) => finished = result;
            IXDEFEN.FirmwareUpdateFinished += handler;
            try
            {
                Assert.True(await IXDEFEN.FirmwareUpdateDeviceAsync("/"));
            }
            finally
            {
                IXDEFEN.FirmwareUpdateFinished -= handler;
            }

            Assert.True(finished);
            // The features are read again without another GetDevicesAsync, and they must already
            // report no pending update.
            Assert.False(((IXDEFENFeatures)IXDEFEN.GetFeatures("/")).HasFirmwareUpdates);
        }

        #endregion

        #region drives

        [Fact]
        public async Task ADriveTheEngineLoadsGetsTheFeaturesOfItsCard()
        {
            // Removes every Drive from both the unused nodes and the connected storage, so that
            // LoadDrives(false) finds the volume "/" as if for the first time.
            var engine = LANRINIAEngineProvider.Instance;
            // As the app starts: no drive known yet.
            engine.Unused.RemoveWhere(node => node.Storage is Drive);
            engine.ConnectedStorage.RemoveWhere(storage => storage is Drive);

            engine.LoadDrives(false);

            var card = (Drive)engine.ConnectedStorage.Single(storage => storage is Drive && storage.RootPath == "/");
            // The card's features arrive after loading, so the test polls every 50 ms for at most
            // 10 seconds. If they never come, the loop ends at the deadline and the identifier
            // assertion fails on null.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!card.IXDEFENFeatures.Supported && DateTime.Now < deadline)
            {
                await Task.Delay(50);
            }
            Assert.Equal("IXD-CFX2-512", card.IXDEFENFeatures.Device?.Identifier);
        }

        #endregion

        #region state, error paths and load

        [Fact]
        public void ServiceStateIsStartedWhileTheWorkerServesItsPipe()
        {
            Assert.Equal(ServiceState.STARTED, ServiceProvider.Instance.ServiceState);
        }

        [Fact]
        public async Task UnknownMessageTypeIsLoggedAndAnsweredWithNothing()
        {
            // Sends a message type the worker does not know over the RalleLor pipe. The reply
            // reads back as false, and the log shows the type with the manager's prefix, so
            // "Reboot" is logged as "RalleLorReboot".
            bool answered = await RalleLor.ExecutePipeOperationAsync<bool, string>("Reboot", null,
                async (client) => await client.RecieveMessageAsync<bool>());

            Assert.False(answered);
            Assert.Contains(_fixture.WorkerLog.GetEvents(), e => e.RenderedMessage == "Message of 'RalleLorReboot' is uknown");
        }

        [Fact]
        public async Task ADriveThatIsNotThereAnswersFalse()
        {
            await RalleLor.GetDevicesAsync();
            // Only the IXDEFEN health-check event is captured. Its Result must be false for the
            // absent Z:, matching the false the call returned.
            IXDEFENHealthCheckFinishedEventArgs finished = null;
            EventHandler<Service.DriveVendors.Interfaces.IDriveVendorHealthCheckFinishedEventArgs> handler =
                (sender, e) => finished = (IXDEFENHealthCheckFinishedEventArgs)e;
            IXDEFEN.HealthCheckFinished += handler;
            try
            {
                Assert.False(await RalleLor.EjectDeviceAsync("Z:"));
                Assert.False(await RalleLor.SanitizeDeviceAsync("Z:"));
                Assert.False(await RalleLor.HealthCheckDeviceAsync("Z:"));
                Assert.False(await IXDEFEN.EjectDeviceAsync("Z:"));
                Assert.False(await IXDEFEN.SanitizeDeviceAsync("Z:"));
                Assert.False(await IXDEFEN.HealthCheckDeviceAsync("Z:"));
            }
            finally
            {
                IXDEFEN.HealthCheckFinished -= handler;
            }
            Assert.False(finished.Result);
        }

        [Fact]
        public async Task SeveralRequestsAtOnceAreAllServed()
        {
            await RalleLor.GetDevicesAsync();

            // Starts twelve requests before awaiting any. Even indexes eject E: through RalleLor
            // and odd ones eject "/" through IXDEFEN, six of each, so the worker serves clients of
            // both managers at once.
            var requests = Enumerable.Range(0, 12)
                .Select(i => i % 2 == 0 ? RalleLor.EjectDeviceAsync("E:") : IXDEFEN.EjectDeviceAsync("/"))
                .ToList();
            bool[] results = await Task.WhenAll(requests);

            Assert.All(results, Assert.True);
        }

        #endregion
    }

    public class ConnectTests
    {
        [Fact]
        public void TurningConnectOnCreatesTheClientWithThisComputersId()
        {
            // As the settings dialog's ConnectEnabled does.
            var hardwareId = SystemInformation.GetHardWareInformation().Guid;
            // Creates the client with the id read from the hardware information. The assertions
            // then check that the id is a well-formed GUID and that a second read returns the same
            // value.
            ConnectController.Instance.CreateClient("Hedge", "Edit bay", hardwareId, null, "Release");

            Assert.True(Guid.TryParse(hardwareId, out _));
            Assert.Equal(hardwareId, SystemInformation.GetHardWareInformation().Guid);
        }
    }
}
