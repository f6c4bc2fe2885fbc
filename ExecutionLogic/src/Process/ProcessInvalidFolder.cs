/*
 * Records a folder that could not be processed as an IProcess entry, keeping its list index, path
 * and error message exactly as passed in.
 */
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Process
{
    public class ProcessInvalidFolder : IProcess
    {
        public long Index { get; }

        public string Path;
        public string ErrorMessage;

        public ProcessInvalidFolder(long index, string path, string errorMessage)
        {
            Index = index;
            Path = path;
            ErrorMessage = errorMessage;
        }
    }
}
