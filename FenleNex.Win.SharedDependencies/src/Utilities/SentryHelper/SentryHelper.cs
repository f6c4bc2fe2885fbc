using System.Text.Json;
using log4net;
using Sentry;

namespace FenleNex.Win.SharedDependencies.Utilities.SentryHelper
{
    /// <summary>
    /// The crash dialog of the Sentry reports. Every report is first shown to the user (feedback dialog: email,
    /// description, whether to add logging); a declined report is dropped. An accepted report is saved in the
    /// crash report folder with its feedback and log attachment. A report of an unhandled exception is sent by the
    /// next start (SendSavedCrashReports), after the app restarted itself; any other report is sent at once.
    /// Without a DSN the SDK is disabled: no event reaches the dialog and saved reports stay where they are.
    /// </summary>
    public static class SentryHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Marks an event sent from a saved report, which has been through the dialog already.
        /// </summary>
        private const string SavedCrashReportTag = "SavedCrashReport";

        private const string AttachmentSearchPattern = "*_Sentry_*.log";

        /// <summary>
        /// The BeforeSend step: returns the event to send now, or null. feedbackDialog gets whether the report is
        /// kept for the next start and returns email, description and "True"/"False" for the logging, or null when
        /// the user does not send it; invoker runs it on the UI thread (null without one).
        /// </summary>
        public static SentryEvent ShowDialog<TAttachment>(SentryEvent sentryEvent, Func<bool, List<string>> feedbackDialog,
            Func<Func<List<string>>, List<string>> invoker, string crashReportFolder, Action restart, string email, string release)
            where TAttachment : SentryAttachment, new()
        {
            if (sentryEvent.Tags.ContainsKey(SavedCrashReportTag))
            {
                return sentryEvent;
            }

            // An unhandled exception ends the app, so its report is stored and sent after the restart.
            bool storedSentryEvent = sentryEvent.Level == SentryLevel.Fatal
                                     || sentryEvent.SentryExceptions?.Any(exception => exception.Mechanism?.Handled == false) == true;

            List<string> feedback = null;
            try
            {
                feedback = invoker(() => feedbackDialog(storedSentryEvent));
            }
            catch (Exception ex)
            {
                _logger.Error($"Crash dialog failed: {ex.Message}");
            }

            if (feedback == null)
            {
                _logger.Info($"Crash report {sentryEvent.EventId} not sent");
                return null;
            }

            string userEmail = feedback.Count > 0 && !string.IsNullOrWhiteSpace(feedback[0]) ? feedback[0] : email;
            string description = feedback.Count > 1 ? feedback[1] : null;
            bool addLogging = feedback.Count > 2 && bool.TryParse(feedback[2], out bool logging) && logging;

            sentryEvent.User.Email = userEmail;
            sentryEvent.SetTag("ReleaseType", release);

            string attachment = addLogging ? new TAttachment().FileName : null;
            SaveCrashReport(sentryEvent, crashReportFolder, userEmail, description, attachment);

            if (storedSentryEvent)
            {
                restart?.Invoke();
            }
            else
            {
                SendSavedCrashReports(crashReportFolder);
            }

            return null;
        }

        /// <summary>
        /// Sends the saved reports of the folder (with feedback and attachment) and deletes them once sent.
        /// </summary>
        public static void SendSavedCrashReports(string crashReportFolder)
        {
            if (!SentrySdk.IsEnabled || !Directory.Exists(crashReportFolder))
            {
                return;
            }

            var sentReports = new List<string>();
            foreach (string reportFile in Directory.GetFiles(crashReportFolder, "*.json"))
            {
                try
                {
                    using JsonDocument report = JsonDocument.Parse(File.ReadAllText(reportFile));
                    JsonElement root = report.RootElement;

                    SentryEvent sentryEvent = SentryEvent.FromJson(root.GetProperty("event"));
                    sentryEvent.SetTag(SavedCrashReportTag, "true");
                    string attachment = root.GetProperty("attachment").GetString();

                    SentryId eventId = SentrySdk.CaptureEvent(sentryEvent, scope =>
                    {
                        if (!string.IsNullOrEmpty(attachment) && File.Exists(attachment))
                        {
                            scope.AddAttachment(attachment);
                        }
                    });

                    string description = root.GetProperty("description").GetString();
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        SentrySdk.CaptureFeedback(description, root.GetProperty("email").GetString(), associatedEventId: eventId);
                    }

                    sentReports.Add(reportFile);
                    if (!string.IsNullOrEmpty(attachment))
                    {
                        sentReports.Add(attachment);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Sending crash report {reportFile} failed: {ex.Message}");
                }
            }

            // The attachments are read when the envelopes are sent.
            SentrySdk.Flush(TimeSpan.FromSeconds(10));
            sentReports.Where(File.Exists).ToList().ForEach(File.Delete);
        }

        /// <summary>
        /// Deletes the log attachments left in the folder by reports that were not saved.
        /// </summary>
        public static void RemoveLoggingAttachments(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (string attachment in Directory.GetFiles(folder, AttachmentSearchPattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(attachment);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Could not remove {attachment}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes the event, the feedback and the attachment (moved beside it) as one JSON file named by the event id.
        /// </summary>
        private static void SaveCrashReport(SentryEvent sentryEvent, string crashReportFolder, string email, string description, string attachment)
        {
            Directory.CreateDirectory(crashReportFolder);
            string reportFile = Path.Combine(crashReportFolder, $"{sentryEvent.EventId}.json");

            if (!string.IsNullOrEmpty(attachment) && File.Exists(attachment))
            {
                string savedAttachment = Path.Combine(crashReportFolder, Path.GetFileName(attachment));
                File.Move(attachment, savedAttachment, true);
                attachment = savedAttachment;
            }
            else
            {
                attachment = null;
            }

            using var stream = File.Create(reportFile);
            using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartObject();
            writer.WritePropertyName("event");
            sentryEvent.WriteTo(writer, null);
            writer.WriteString("email", email);
            writer.WriteString("description", description);
            writer.WriteString("attachment", attachment);
            writer.WriteEndObject();
        }
    }
}
