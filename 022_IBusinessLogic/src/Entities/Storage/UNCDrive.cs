namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// A network share reached by its UNC path (\\server\share) rather than a drive letter; the node menu offers to
    /// map it to a letter or to forget it.
    /// </summary>
    public class UNCDrive : Drive
    {
        public UNCDrive(string uncPath) : base(uncPath)
        {
        }
    }
}
