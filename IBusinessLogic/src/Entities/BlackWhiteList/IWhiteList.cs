/*
 * Marks whitelist entries, each exposing its text through Value.
 */
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public interface IWhiteList : IBlackWhiteList
    {
        string Value { get; }
    }
}
