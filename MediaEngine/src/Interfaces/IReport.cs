using System.Collections.Generic;

namespace MediaEngine.Interfaces
{
    /// <summary>
    /// The clips found by the indexing, folder by folder.
    /// </summary>
    public interface IReport
    {
        List<IMediaFolder> Folders { get; set; }
    }

    public interface IMediaFolder
    {
        string Path { get; }
        List<IClip> Media { get; set; }
    }
}
