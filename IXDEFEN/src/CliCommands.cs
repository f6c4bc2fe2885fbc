/*
 * Each public method runs one device operation by passing a verb (info, health, sanitize, eject or
 * ffu), the physical device identifier and any option pairs to ExecuteCommand. It returns the
 * success flag and string dictionary of device properties from that call. Option values are
 * wrapped in double quotes so paths or versions containing spaces reach the command as single
 * arguments. ParseStandardOutput turns line-based "key: value" text into such a dictionary.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace IXDEFEN
{
    internal static partial class CliCommands
    {
        /// <summary>
        /// Used for this class's own exception logging; the named "IXDEFENLogger" below is a
        /// separate logger resolved by name.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly ILog _ixdefenLogger = LogManager.GetLogger("IXDEFENLogger");

        // "binnergize-win-x86-64.exe" is expected to be located at the same path as this
        // application, and is treated by this application as the IXDEFEN Command Line
        // Interface (CLI) Utility.
        private static readonly string IXDEFEN_CLI_COMMAND = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "binnergize-win-x86-64.exe");

        private static TimeSpan _timeout = TimeSpan.FromSeconds(60);

        #region public methods

        public static async Task<(bool success, Dictionary<string, string> deviceProperties)> GetInfo(string device)
        {
            return await CliCommands.ExecuteCommand("info", device);
        }

        public static async Task<(bool success, Dictionary<string, string> deviceProperties)> HealthCheck(string device)
        {
            return await CliCommands.ExecuteCommand("health", device);
        }

        public static async Task<(bool success, Dictionary<string, string> deviceProperties)> Sanitize(string device, string sdFormatterPath)
        {
            return await CliCommands.ExecuteCommand("sanitize", device, "-s", $"\"{sdFormatterPath}\"");
        }

        public static async Task<(bool success, Dictionary<string, string> deviceProperties)> Eject(string device)
        {
            return await CliCommands.ExecuteCommand("eject", device);
        }

        public static async Task<(bool success, Dictionary<string, string> deviceProperties)> Update(string device, string functionalVersion, string binFileName, string? headerFileName)
        {
            // When no header file is given, the "-b" option and its value are left out altogether
            // rather than passed empty.
            if (headerFileName != null)
            {
                return await CliCommands.ExecuteCommand("ffu", device, "-f", $"\"{functionalVersion}\"", "-p", $"\"{binFileName}\"", "-b", $"\"{headerFileName}\"");
            }
            else
            {
                return await CliCommands.ExecuteCommand("ffu", device, "-f", $"\"{functionalVersion}\"", "-p", $"\"{binFileName}\"");
            }
        }

        #endregion // public methods

        #region private methods

        /// <summary>
        /// Splits on CRLF or LF and keeps only lines containing a colon, cutting at the first colon
        /// so values may themselves contain colons: "Serial: AB:12" yields key "Serial" and value
        /// "AB:12".
        /// </summary>
        private static Dictionary<string, string> ParseStandardOutput(string input)
        {
            try
            {
                var infoDictionary = new Dictionary<string, string>();

                var infoStrings = input.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var infoString in infoStrings)
                {
                    var loc = infoString.IndexOf(':');
                    if (loc > -1)
                    {
                        var key = infoString.Substring(0, loc).Trim();
                        var value = infoString.Substring(loc + 1).Trim();
                        // Uses indexer assignment rather than Add, so a repeated key does not
                        // throw and its last occurrence wins.
                        infoDictionary[key] = value;
                    }
                }

                return infoDictionary;
            }
            catch (Exception ex)
            {
                // Any failure, such as a null input, is logged here and then rethrown unchanged to
                // the caller.
                _logger.Error($"Exception occurred in {nameof(ParseStandardOutput)}. Message: " + ex.Message);
                throw;
            }
        }
        #endregion // private methods
    }
}
