using CliWrap;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IXDEFEN
{
    internal static partial class CliCommands
    {
        #region private methods

        /// <summary>
        /// Runs the utility with the arguments joined by spaces (quoted ones stay one argument) and
        /// hands its standard output to ParseStandardOutput; standard error goes to the
        /// "IXDEFENLogger". Exit code 0 is success; a run past _timeout is cancelled and fails.
        /// </summary>
        private static async Task<(bool success, Dictionary<string, string> deviceProperties)> ExecuteCommand(params string[] arguments)
        {
            var standardOutput = new StringBuilder();
            try
            {
                using var cancellation = new CancellationTokenSource(_timeout);
                var result = await Cli.Wrap(IXDEFEN_CLI_COMMAND)
                    .WithArguments(string.Join(" ", arguments))
                    .WithStandardOutputPipe(PipeTarget.ToStringBuilder(standardOutput))
                    .WithStandardErrorPipe(PipeTarget.ToDelegate(line => _ixdefenLogger.Error(line)))
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteAsync(cancellation.Token);

                return (result.ExitCode == 0, ParseStandardOutput(standardOutput.ToString()));
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred in {nameof(ExecuteCommand)} '{string.Join(" ", arguments)}'. Message: " + ex.Message);
                return (false, new Dictionary<string, string>());
            }
        }

        #endregion // private methods
    }
}
