using System;
using System.Collections.Generic;

namespace MediaEngine.Interfaces
{
    /// <summary>
    /// One clip found by the indexing: its name and the files it is made of (one file, or the
    /// frames or spanned parts of one recording).
    /// </summary>
    public interface IClip
    {
        Guid Id { get; }
        string Name { get; }
        string Codec { get; }
        List<string> Files { get; }
    }
}
