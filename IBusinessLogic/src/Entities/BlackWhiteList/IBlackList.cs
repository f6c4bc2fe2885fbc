/*
 * Marks blacklist entries, each exposing its text through Value.
 */
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public interface IBlackList : IBlackWhiteList
    {
        string Value { get; }
    }
}
