/*
 * Names the steps of a running license operation, each carrying display text through a Description
 * attribute from System.ComponentModel.
 */
using System.ComponentModel;

namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     State of the license process used internally
    /// </summary>
    public enum LicenseProcessState
    {
        [Description("")]
        NONE = 0,

        /// <summary>
        /// Values are explicit, so adding a step needs a new unused number.
        /// </summary>
        [Description("Requesting trial")]
        REQUEST_TRIAL_MAIL = 1,

        [Description("Starting trial")]
        REQUEST_TRIAL = 2,

        [Description("Activating")]
        ACTIVATING = 3,

        [Description("Deactivating")]
        DEACTIVATING = 4,

        [Description("Activating trial extension")]
        ACTIVATING_TRIAL_EXTENSION = 5
    }
}
