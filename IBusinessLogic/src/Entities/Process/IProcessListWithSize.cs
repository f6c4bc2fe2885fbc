/*
 * Declares settable lists and totals for processing: MHL entries, processes, the total size to
 * process, the size already indexed and an optional content date.
 */
using System;
using System.Collections.Generic;

namespace IBusinessLogic.Entities.Process
{
    public interface IProcessListWithSize
    {
        List<string> MhlList { get; set; }
        List<IProcess> ProcessList { get; set; }
        long TotalSizeToProcess { get; set; }
        long TotalSizeIndexed { get; set; }
        DateTime? ContentDate { get; set; }
    }
}
