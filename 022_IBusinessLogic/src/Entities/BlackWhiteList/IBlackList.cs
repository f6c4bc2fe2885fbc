namespace IBusinessLogic.Entities.BlackWhiteList
{
    /// <summary>
    /// Marks entries allowed in a blacklist.
    /// </summary>
    public interface IBlackList
    {
        string Value { get; }
    }
}
