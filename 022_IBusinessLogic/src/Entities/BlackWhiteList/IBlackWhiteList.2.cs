namespace IBusinessLogic.Entities.BlackWhiteList
{
    public interface IBlackWhiteList
    {
        string Value { get; }
    }
}
