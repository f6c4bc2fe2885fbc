using System;
using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// Determines how queuing behaves.
    /// Allows for running up to X sources/destinations/transfers simultaneously.
    /// </summary>
    public enum QueuingType
    {
        /// <summary>
        /// Description holds the user-facing label. ALLSOURCES is the choice shown as "Off",
        /// meaning no queuing limit.
        /// </summary>
        [Description("Off")]
        ALLSOURCES, // all active source are queued simultaneously
        [Description("Single Source")]
        SINGLESOURCE, // only one source at a time
        [Description("Single Destination")]
        SINGLEDESTINATION, // only one destination at a time
        [Description("Single Transfer")]
        SINGLETRANSFER, // only one transfer at a time
    }
}
