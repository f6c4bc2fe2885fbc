using System;
using System.Collections.Generic;
using MediaEngine.Interfaces;

namespace MediaEngine.Reports
{
    /// <summary>
    /// The clips found by the indexing, folder by folder, in the order the folders were visited.
    /// </summary>
    public class Report : IReport
    {
        public List<IMediaFolder> Folders { get; set; } = new List<IMediaFolder>();

        /// <summary>
        /// The folder entry of a directory, added when first asked for.
        /// </summary>
        public static IMediaFolder FolderOf(IReport report, string directory)
        {
            var folder = report.Folders.Find(candidate => candidate.Path.Equals(directory, StringComparison.InvariantCultureIgnoreCase));
            if (folder == null)
            {
                folder = new MediaFolder(directory);
                report.Folders.Add(folder);
            }
            return folder;
        }
    }

    public class MediaFolder : IMediaFolder
    {
        public MediaFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public List<IClip> Media { get; set; } = new List<IClip>();
    }

    public class Clip : IClip
    {
        public Clip(string name, string codec, List<string> files)
        {
            Id = Guid.NewGuid();
            Name = name;
            Codec = codec;
            Files = files;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string Codec { get; }
        public List<string> Files { get; }
    }
}
