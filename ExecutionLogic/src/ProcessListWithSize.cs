using IBusinessLogic.Entities.Process;
using System;
using System.Collections.Generic;

/// <summary>
/// A list that wraps another list and includes the length of the list
/// </summary>
public class ProcessListWithSize : IProcessListWithSize
{
	/// <summary>
	/// List containing the result paths of newly created mhls (to xml files)
	/// </summary>
	public List<string> MhlList { get; set; }

	/// <summary>
	/// List of copy processes that need to be performed -- not yet fullfilled.
	/// </summary>
	public List<IProcess> ProcessList { get; set; }

	/// <summary>
	/// Number of bytes that need to be copied.
	/// </summary>
	public long TotalSizeToProcess { get; set; }
    /// <summary>
    /// Total size of all files that have already been moved.
    /// </summary>
    public long TotalSizeIndexed { get; set; }

	/// <summary>
	/// Date of the content, if known.
	/// </summary>
	public DateTime? ContentDate { get; set; }

	/// <summary>
	/// Constructor.
	/// </summary>
	public ProcessListWithSize()
	{
		// All lists start empty rather than null, so callers can add to them straight away.
		MhlList = new List<string>();
		ProcessList = new List<IProcess>();
		// Both byte totals start at zero and are filled in by the code that builds the process
		// list.
		TotalSizeToProcess = 0;
        TotalSizeIndexed = 0;
    }

}
