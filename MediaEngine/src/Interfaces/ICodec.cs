using System.Collections.Generic;
using IBusinessLogic.Entities.BlackWhiteList;

namespace MediaEngine.Interfaces
{
    /// <summary>
    /// A kind of camera media: the files it takes, and how it makes clips of them.
    /// </summary>
    public interface ICodec
    {
        IReadOnlyList<IWhiteList> WhiteListFilters { get; }

        /// <summary>
        /// Adds the clips of the files of one folder it takes to the report and removes those
        /// files from the list, leaving the rest to the next codec.
        /// </summary>
        void ProcessMediaInFolder(string directory, ref List<string> mediaFiles, ref IReport report);
    }
}
