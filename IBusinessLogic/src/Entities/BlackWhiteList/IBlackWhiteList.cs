/*
 * Common base of list entries, each exposing its text as Value.
 */
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public interface IBlackWhiteList
    {
        string Value { get; }
    }
}
