/*
 * Runs the process as a Windows service whose only hosted service is Worker, after configuring
 * log4net entirely in code. SetupLoggers runs before the host is built, so logging is set up
 * before any service code writes to it.
 */
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace RalleLorService
{
  public class Program
  {
    #region Locals fields
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly String _clientApplication = "Hedge";
    private static readonly String _serviceName = "RalleLorService";
    #endregion

    public static void Main(string[] args)
    {
      SetupLoggers();

      _logger.Debug("Setting up service");
      IHost host = Host.CreateDefaultBuilder(args).UseWindowsService().ConfigureServices(
          services =>
          {
            services.AddHostedService<Worker>();
          }).Build();

      host.Run();
    }

    private static void SetupLoggers()
    {
      Hierarchy hieracrhy = (Hierarchy)LogManager.GetRepository();
      // Root accepts every level, but the single file appender below has an Info threshold, so
      // Debug calls throughout the service reach no output.
      hieracrhy.Root.Level = Level.All;

      PatternLayout infoPatternLayout = new PatternLayout();
      infoPatternLayout.ConversionPattern = "%date %level %logger - %message%newline";
      infoPatternLayout.ActivateOptions();

      PatternLayout minimalPatternLayout = new PatternLayout();
      minimalPatternLayout.ConversionPattern = "%date - %message%newline";
      minimalPatternLayout.ActivateOptions();

      RollingFileAppender rollingFileAppender = new RollingFileAppender();
      rollingFileAppender.Name = "RollingFileAppender";
      rollingFileAppender.Encoding = Encoding.UTF8;
      // The log file lives under the machine-wide application data folder, in a subfolder named by
      // _clientApplication, as RalleLorService.log.
      rollingFileAppender.File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _clientApplication + @"\" + _serviceName + ".log");
      rollingFileAppender.Layout = infoPatternLayout;
      rollingFileAppender.Threshold = Level.Info;
      // With size rolling, one backup and a 2MB limit, at most the current file plus one rolled
      // file are kept.
      rollingFileAppender.MaxSizeRollBackups = 1;
      rollingFileAppender.MaximumFileSize = "2MB";
      rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
      rollingFileAppender.StaticLogFileName = true;
      // MinimalLock opens the file only while writing, so other processes can read it between
      // writes.
      rollingFileAppender.LockingModel = new FileAppender.MinimalLock();
      rollingFileAppender.ActivateOptions();

      hieracrhy.Root.AddAppender(rollingFileAppender);
      // Marks the repository as configured, so log4net uses this code-built setup.
      hieracrhy.Configured = true;
    }
  }
}
