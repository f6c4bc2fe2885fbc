/*
 * Writes a JSON sidecar next to each successfully copied file, built from a set of key-value
 * parameters. CreateSidecar filters by result type and by the destination's extension; a write
 * failure is logged rather than thrown, so a failed sidecar does not fail the copy.
 * UpdateWithContentDate replaces the parameter set with one whose values have their fixed
 * variables filled from the content date, so it must run before the sidecars that should carry
 * that date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using log4net;

namespace ExecutionLogic.Sidecar
{
    /// <summary>
    /// Writes the iconik metadata sidecar (<see cref="SidecarIconik"/>) beside each copied file
    /// whose extension is listed, as "&lt;file&gt;.json".
    /// </summary>
    public class IconikSidecarProcessor : ISidecarProcessor
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Dictionary<string, string> _iconikParameters;
        private readonly string[] _extensions;

        public IconikSidecarProcessor(Dictionary<string, string> iconikParameters, string[] extensions)
        {
            _iconikParameters = iconikParameters;
            // A null extension list becomes empty, which CreateSidecar treats as allowing every
            // extension.
            _extensions = extensions ?? new string[0];
        }

        public void CreateSidecar(IProcessResult result)
        {
            // Failed copies and results without a destination get no sidecar.
            if (result is not CopyFileResultSucces copyResult || string.IsNullOrEmpty(copyResult.Destination))
            {
                return;
            }

            // Leading dots are trimmed on both sides and case is ignored, so both "mov" and ".MOV"
            // match a file ending in .mov.
            var extension = Path.GetExtension(copyResult.Destination).TrimStart('.');
            if (_extensions.Length > 0 && !_extensions.Any(listed => listed.TrimStart('.').Equals(extension, StringComparison.InvariantCultureIgnoreCase)))
            {
                return;
            }

            try
            {
                // .json is appended to the full file name, so the original extension stays:
                // clip.mov gets clip.mov.json.
                File.WriteAllText(copyResult.Destination + ".json", new SidecarIconik(_iconikParameters).ToString());
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not write the iconik sidecar of {copyResult.Destination}: {exception.Message}");
            }
        }

        /// <summary>
        /// Fills the content date variables of the parameter values once the content date is known.
        /// </summary>
        public void UpdateWithContentDate(DateTime contentDate)
        {
            // Builds a new dictionary rather than changing values while enumerating the old one.
            // Only the content date is supplied to the replacement; the other inputs are null or
            // 0.
            _iconikParameters = _iconikParameters.ToDictionary(
                parameter => parameter.Key,
                parameter => WorkFlowHelper.ReplaceFixedVariablesInValue(parameter.Value, null, null, null, null, 0, contentDate));
        }
    }
}
