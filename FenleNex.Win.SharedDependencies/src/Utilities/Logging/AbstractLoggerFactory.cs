/*
 * Adapts log4net to IAbstractLogger, so shared components log through the interface while messages
 * follow the host's log4net configuration. CreateDefault wraps the log4net logger for a type in a
 * private adapter that passes each level on unchanged.
 */
using System;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using log4net;

namespace FenleNex.Win.SharedDependencies.Utilities.Logging
{
    public static class AbstractLoggerFactory
    {
        /// <summary>
        /// A logger that writes to the host's log4net log under the type's name.
        /// </summary>
        public static IAbstractLogger CreateDefault(Type type)
        {
            return new Log4NetLogger(LogManager.GetLogger(type));
        }

        /// <summary>
        /// Being private, callers can hold it only through the interface.
        /// </summary>
        private class Log4NetLogger : IAbstractLogger
        {
            private readonly ILog _log;

            public Log4NetLogger(ILog log)
            {
                _log = log;
            }

            public void Debug(string message) => _log.Debug(message);
            public void Info(string message) => _log.Info(message);
            public void Warn(string message) => _log.Warn(message);
            public void Error(string message) => _log.Error(message);
        }
    }
}
