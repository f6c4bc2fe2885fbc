using System;
using System.Reflection;
using log4net;

namespace FenleNex.Win.SharedDependencies.Utilities.Notification
{
    public static class NotificationHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tells the user that something finished (e.g. "CARD 1: Completed"). No notification
        /// service is part of this code, so the notification goes to the log.
        /// </summary>
        public static void SendNotification(object osVersion, string appName, string title, string description, Uri logo)
        {
            _logger.Info($"{appName}: {title}: {description}");
        }
    }
}
