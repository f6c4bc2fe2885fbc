using System.Collections.Generic;
using MediaEngine.Interfaces;

namespace MediaEngine.API
{
    /// <summary>
    /// The engine's stills reply: the stills written for one clip.
    /// </summary>
    public class MediaEngineStills
    {
        public List<Thumbnail> thumbnails { get; set; } = new List<Thumbnail>();
    }

    /// <summary>
    /// A still the engine wrote.
    /// </summary>
    public class Thumbnail : IThumbnail
    {
        public string uri { get; set; }
    }

    /// <summary>
    /// Holds the place of a still that is not there yet.
    /// </summary>
    public class PlaceHolder : IThumbnail
    {
    }
}
