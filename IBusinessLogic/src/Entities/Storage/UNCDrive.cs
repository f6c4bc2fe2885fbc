using System.IO;

namespace IBusinessLogic.Entities.Storage;

/// <summary>
/// A network share the user added by its UNC path ("\\server\share"), not mapped to a drive letter:
/// a network drive of unknown size, named after the share.
/// </summary>
public class UNCDrive : Drive
{
    public UNCDrive(string uncPath) : base(new DirectoryInfo(uncPath))
    {
    }
}
