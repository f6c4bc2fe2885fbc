/*
 * Carries a RalleLor health check result along with drive metrics that the service reports as
 * strings and that are parsed into numbers here. Each property is read from the metrics dictionary
 * under its own name, independently of the others.
 */
using Service.DriveVendors.Interfaces;

namespace Service.DriveVendors.RalleLor
{
    public class RalleLorHealthCheckFinishedEventArgs : EventArgs, IDriveVendorHealthCheckFinishedEventArgs
    {
        public bool Result { get; }

        public int SpareBlockCount { get; private set; }
        public int RTBBCount { get; private set; }
        public int AverageEraseCount { get; private set; }
        public int EraseCountRecommendedLimit { get; private set; }
        public int ValidSpareBlockCount { get; private set; }

        public int ReallocatedBlockCount { get; private set; }
        public int AveragePECycles { get; private set; }
        public int MaxEraseCount { get; private set; }
        public int AvailableSpare { get; private set; }
        public int AvailableSpareThreshold { get; private set; }
        public int PercentageUsed { get; private set; }
        public float SpareLife { get; private set; }
        public float ProgrammingLife { get; private set; }

        /// <summary>
        /// Never assigned in the constructor, so it keeps the enum's default value.
        /// </summary>
        public RalleLorMediaType MediaType { get; private set; }

        public RalleLorHealthCheckFinishedEventArgs(bool result, Dictionary<string, string> metrics)
        {
            Result = result;

            // Each parse sits in its own try, so a missing key, unparsable text or a null
            // dictionary leaves only that property at 0 while the rest still load. For example,
            // {"RTBBCount":"12","SpareBlockCount":"n/a"} gives RTBBCount 12 and SpareBlockCount 0.
            try { SpareBlockCount = int.Parse(metrics["SpareBlockCount"]); } catch { }
            try { RTBBCount = int.Parse(metrics["RTBBCount"]); } catch { }
            try { AverageEraseCount = int.Parse(metrics["AverageEraseCount"]); } catch { }
            try { EraseCountRecommendedLimit = int.Parse(metrics["EraseCountRecommendedLimit"]); } catch { }
            try { ValidSpareBlockCount = int.Parse(metrics["ValidSpareBlockCount"]); } catch { }

            try { ReallocatedBlockCount = int.Parse(metrics["ReallocatedBlockCount"]); } catch { }
            try { AveragePECycles = int.Parse(metrics["AveragePECycles"]); } catch { }
            try { MaxEraseCount = int.Parse(metrics["MaxEraseCount"]); } catch { }
            try { AvailableSpare = int.Parse(metrics["AvailableSpare"]); } catch { }
            try { AvailableSpareThreshold = int.Parse(metrics["AvailableSpareThreshold"]); } catch { }
            try { PercentageUsed = int.Parse(metrics["PercentageUsed"]); } catch { }
            // float.Parse follows the current culture's decimal separator; text that does not
            // match it leaves the value at 0.
            try { SpareLife = float.Parse(metrics["SpareLife"]); } catch { }
            try { ProgrammingLife = float.Parse(metrics["ProgrammingLife"]); } catch { }
        }
    }
}
