/*
 * Configures log4net in code and then runs the Worker as a hosted service that can run as a
 * Windows service. Logging is set up before the host is built, so even the first startup message
 * has somewhere to go. Two size-rolled files are created: one on the root logger for general
 * service output, and one attached only to the logger named IXDEFENLogger, whose events do not
 * reach the root.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Service
{
    public class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void Main(string[] args)
        {
            SetupLoggers();
            _logger.Debug("Setting up service");

            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices(services =>
                {
                    services.AddHostedService<Worker>();
                })
                .Build();

            host.Run();
        }

        private static void SetupLoggers()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            // A root level of All lets every event through; each appender's Threshold does the
            // filtering.
            hierarchy.Root.Level = log4net.Core.Level.All;

            var patternLayout = new PatternLayout
            {
                ConversionPattern = "%date %level %logger - %message%newline"
            };
            // log4net applies the layout's properties only after ActivateOptions is called.
            patternLayout.ActivateOptions();

            var simplePatternLayout = new PatternLayout
            {
                ConversionPattern = "%date - %message%newline"
            };
            simplePatternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            roller.Name = "RollingFileAppender";
            roller.Encoding = System.Text.Encoding.UTF8;
            roller.File = Settings.SettingProvider.Instance.CompleteServiceLogPath;
            roller.Layout = patternLayout;
            // With Info as the floor, the Debug calls in the handlers and the worker never reach
            // this file.
            roller.Threshold = log4net.Core.Level.Info;
            // Size rolling with one backup: when the file passes 2MB it becomes the single backup
            // and any older backup is deleted, so about 4MB at most stays on disk.
            roller.MaxSizeRollBackups = 1;
            roller.MaximumFileSize = "2MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            // Writing always goes to the configured file name; rolled content moves to the
            // numbered backup.
            roller.StaticLogFileName = true;
            // MinimalLock opens and closes the file for each write, so other processes can read it
            // between writes, at some cost in speed.
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.ActivateOptions();

            // Same rolling settings as the general file, but with its own path and a final
            // Threshold that lets all levels through.
            RollingFileAppender ixdefenRoller = new RollingFileAppender();
            ixdefenRoller.Name = "IXDEFENFileAppender";
            ixdefenRoller.Encoding = System.Text.Encoding.UTF8;
            ixdefenRoller.File = Settings.SettingProvider.Instance.CompleteIXDEFENLogPath;
            ixdefenRoller.Layout = patternLayout;
            ixdefenRoller.Threshold = log4net.Core.Level.Info;
            ixdefenRoller.Threshold = log4net.Core.Level.All;
            ixdefenRoller.MaxSizeRollBackups = 1;
            ixdefenRoller.MaximumFileSize = "2MB";
            ixdefenRoller.RollingStyle = RollingFileAppender.RollingMode.Size;
            ixdefenRoller.StaticLogFileName = true;
            ixdefenRoller.LockingModel = new FileAppender.MinimalLock();
            ixdefenRoller.ActivateOptions();

            // GetLogger creates the logger if needed; anything logging through the exact name
            // IXDEFENLogger lands in this file.
            var logger = hierarchy.GetLogger("IXDEFENLogger") as Logger;
            logger.AddAppender(ixdefenRoller);
            logger.Level = log4net.Core.Level.All;
            // With additivity off, these events skip the root appender and appear only in the
            // IXDEFEN file.
            logger.Additivity = false;

            hierarchy.Root.AddAppender(roller);
            // Marks the repository as configured, so log4net treats this programmatic setup as
            // complete.
            hierarchy.Configured = true;
        }
    }
}
