/*
 * Presents a folder given by path as a drive that cannot be renamed, and converts between full and
 * relative paths using that folder as the root.
 */
using Service.DriveVendors.IXDEFEN;
using Service.DriveVendors.RalleLor;
using System.IO;

namespace IBusinessLogic.Entities.Storage;

public class CloudDrive : Drive
{
    public string Path { get; set; }
    public string IconResource { get; set; }

    public override bool RenamePossible => false;

    public CloudDrive(string path, string name, string iconResource) : base(path, false, false)
    {
        Path = path;
        Name = name;
        VolumeName = Name;
        RootPath = path;
        // Trailing backslashes are trimmed, so "C:\Sync\" and "C:\Sync" give the same identifier.
        Identifier = RootPath.TrimEnd('\\');
        IconResource = iconResource;
    }

    public override string GetFullPath(string relativePath)
    {
        // Fully qualified because the Path property hides System.IO.Path inside this class.
        return System.IO.Path.Combine(RootPath, relativePath);
    }

    public override string GetRelativePathFromRoot(string path)
    {
        return System.IO.Path.GetRelativePath(RootPath, path);
    }
}
