using Amazon;
using Amazon.Runtime;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FenleNex.Win.SharedDependencies.S3Controller.Client
{
    public static class S3ClientProvider
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static bool _loggerInitialized = false;

        /// <summary>
        /// Gets an initialized S3 client
        /// </summary>
        /// <param name="endpoint">The URL to an Amazon S3 compatible storage</param>
        /// <param name="bucket">The bucket which the client input and output streams and requests operate on</param>
        /// <param name="accessKey">The AccessKey to the AWS bucket</param>
        /// <param name="secretKey">The SecretKey to the AWS bucket</param>
        /// <param name="usePathStyle">True if Amazon S3 path style should be used</param>
        /// <param name="regionKey">The AWS region</param>
        /// <returns>An initialized S3 client</returns>
        public static IS3Client GetS3Client(string endpoint, string bucket, string accessKey, string secretKey, bool usePathStyle = false, string regionKey = null, string awsLoggingLocation = null)
        {
            // The flag is set before setup runs, so a failed setup is never retried and later
            // calls ignore any new location.
            if (!_loggerInitialized && awsLoggingLocation != null)
            {
                // The check and set are not atomic; two threads calling at once could both run the
                // setup.
                _loggerInitialized = true;
                InitializeAWSLogger(awsLoggingLocation);
            }

            try
            {
                return new S3Client(endpoint, bucket, accessKey, secretKey, usePathStyle, regionKey);
            }
            catch (ArgumentNullException aNULLex)
            {
                _logger.Error("Error creating S3Client. Message: " + aNULLex.Message);
            }
            catch (AmazonClientException acex)
            {
                _logger.Error("AmazonClientException on creating S3Client. Message: " + acex.Message);
            }

            return null;
        }

        private static void InitializeAWSLogger(string awsLoggingLocation)
        {
            if (!Directory.Exists(awsLoggingLocation))
            {
                try
                {
                    // A failure is only logged; the Exists check below decides whether logging is
                    // set up.
                    Directory.CreateDirectory(awsLoggingLocation);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to create S3 SDK Logging directory '" + awsLoggingLocation + "'. Message: " + e.Message);
                }
            }

            if (Directory.Exists(awsLoggingLocation))
            {
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                // Setting the root level to All affects every logger in the repository, not only
                // the SDK's.
                hierarchy.Root.Level = Level.All;

                PatternLayout patternLayout = new PatternLayout();
                patternLayout.ConversionPattern = "%date %level %logger - %message%newline";
                patternLayout.ActivateOptions();

                RollingFileAppender roller = new RollingFileAppender();
                roller.Name = "S3LogFileAppender";
                roller.Encoding = Encoding.UTF8;
                roller.File = Path.Combine(awsLoggingLocation, "S3Session.log");
                roller.Layout = patternLayout;
                roller.Threshold = Level.All;
                // RollingMode.Once starts a new file at every program start and keeps up to 10
                // older ones.
                roller.RollingStyle = RollingFileAppender.RollingMode.Once;
                roller.MaxSizeRollBackups = 10;
                roller.StaticLogFileName = true;
                // MinimalLock opens the file only for each write, so it can be read while the
                // program runs, at the cost of slower writes.
                roller.LockingModel = new FileAppender.MinimalLock(); //Allow reading of file, while program runs
                roller.ActivateOptions();

                // This routes the SDK's internal logging into log4net, under the "Amazon" logger:
                // the SDK traces to System.Diagnostics, and the listener hands each line on.
                AWSConfigs.LoggingConfig.LogTo = LoggingOptions.SystemDiagnostics;
                AWSConfigs.AddTraceListener("Amazon", new Log4NetTraceListener());
                var awsLogger = (Logger)LogManager.GetLogger("Amazon").Logger;
                // With additivity off, SDK entries go only to this file and not to the root's
                // appenders.
                awsLogger.Additivity = false;
                awsLogger.AddAppender(roller);
                awsLogger.Level = Level.All;
                // Marks the repository configured, so log4net does not treat it as unconfigured
                // and drop output.
                hierarchy.Configured = true;

                _logger.Info("S3 SDK Logging was initialized to '" + awsLoggingLocation + "'");
            }
            else
            {
                _logger.Error("S3 SDK Logging was not initialized due to non existing logging location.");
            }
        }

        /// <summary>
        /// Writes the SDK's trace output to the log4net "Amazon" logger.
        /// </summary>
        private class Log4NetTraceListener : System.Diagnostics.TraceListener
        {
            private static readonly ILog _awsLogger = LogManager.GetLogger("Amazon");

            public override void Write(string message)
            {
                _awsLogger.Info(message);
            }

            public override void WriteLine(string message)
            {
                _awsLogger.Info(message);
            }
        }

        /// <summary>
        /// Gets the available AWS regions
        /// </summary>
        /// <returns>A list of available AWS regions</returns>
        public static List<KeyValuePair<string, string>> GetRegions()
        {
            // Pairs of system name and display name; the system name is the value the constructor
            // accepts as regionKey.
            return RegionEndpoint.EnumerableAllRegions.Select(regionEndpoint => new KeyValuePair<string, string>(regionEndpoint.SystemName, regionEndpoint.DisplayName)).ToList();
        }
    }
}
