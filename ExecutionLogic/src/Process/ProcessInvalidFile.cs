/*
 * Records a file that could not be processed as an IProcess entry, keeping its list index, path
 * and error message as given.
 */
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Process
{
    public class ProcessInvalidFile : IProcess
    {
        public long Index { get; }

        public string Path;
        public string ErrorMessage;

        public ProcessInvalidFile(long index, string path, string errorMessage)
        {
            Index = index;
            Path = path;
            ErrorMessage = errorMessage;
        }
    }
}
