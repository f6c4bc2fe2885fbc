/*
 * Declares a named unit of work with a result index that runs through a parameterless Execute.
 */
namespace IBusinessLogic.Entities.Process
{
    public interface IThreadProcessor
    {
        int ResultIndex { get; }
        string Name { get; }

        void Execute();
    }
}
