using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBusinessLogic.Entities.BlackWhiteList;
using MediaEngine.Interfaces;
using MediaEngine.Reports;
using Resources;

namespace MediaEngine.Codecs
{
    /// <summary>
    /// Plain video files: each file of its extensions is a clip. The other codecs derive from it
    /// with their own extensions and, where a recording spans several files, their own grouping.
    /// </summary>
    public class CodecBase : ICodec
    {
        private readonly string[] _extensions;

        public CodecBase() : this(Constants.MXF_EXT, Constants.MOV_EXT, Constants.AVI_EXT, Constants.MKV_EXT, Constants.MPEG_EXT, Constants.MPG_EXT, Constants.MP4_EXT, Constants.MTS_EXT)
        {
        }

        protected CodecBase(params string[] extensions)
        {
            // Only the extensions that are set are listed.
            _extensions = extensions.Where(extension => !string.IsNullOrEmpty(extension)).ToArray();
            WhiteListFilters = _extensions.Select(extension => (IWhiteList)new Extension(extension)).ToList().AsReadOnly();
        }

        public IReadOnlyList<IWhiteList> WhiteListFilters { get; }

        protected virtual string Name => "Video";

        public void ProcessMediaInFolder(string directory, ref List<string> mediaFiles, ref IReport report)
        {
            var taken = mediaFiles.Where(file => _extensions.Any(extension => file.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))).ToList();
            if (taken.Count == 0)
            {
                return;
            }

            Report.FolderOf(report, directory).Media.AddRange(MakeClips(directory, taken));
            mediaFiles = mediaFiles.Except(taken).ToList();
        }

        /// <summary>
        /// One clip a file, named by the file.
        /// </summary>
        protected virtual IEnumerable<IClip> MakeClips(string directory, List<string> files)
        {
            return files.OrderBy(file => file).Select(file => new Clip(Path.GetFileNameWithoutExtension(file), Name, new List<string> { file }));
        }

        /// <summary>
        /// One clip of all the files, named by the folder (a recording written as frames or spans).
        /// </summary>
        protected IEnumerable<IClip> FolderClip(string directory, List<string> files)
        {
            return new[] { new Clip(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)), Name, files.OrderBy(file => file).ToList()) };
        }
    }

    /// <summary>
    /// RED: the spans of a recording (.R3D) sit together in its .RDC folder.
    /// </summary>
    public class CodecR3d : CodecBase
    {
        public CodecR3d() : base(Constants.R3D_EXT)
        {
        }

        protected override string Name => "R3D";

        protected override IEnumerable<IClip> MakeClips(string directory, List<string> files) => FolderClip(directory, files);
    }

    /// <summary>
    /// ARRIRAW: a recording is a folder of frames (.ari, .arx).
    /// </summary>
    public class CodecAri : CodecBase
    {
        public CodecAri() : base(Constants.ARI_EXT, Constants.ARI_HDE_EXT)
        {
        }

        protected override string Name => "ARRIRAW";

        protected override IEnumerable<IClip> MakeClips(string directory, List<string> files) => FolderClip(directory, files);
    }

    /// <summary>
    /// Blackmagic RAW: each .braw file is a clip.
    /// </summary>
    public class CodecBlackMagic : CodecBase
    {
        public CodecBlackMagic() : base(Constants.BRAW_EXT)
        {
        }

        protected override string Name => "BRAW";
    }
}
