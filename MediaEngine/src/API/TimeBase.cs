using System.Globalization;
using System.Linq;
using MediaEngine.Interfaces;

namespace MediaEngine.API
{
    /// <summary>
    /// Stills spread over a clip by percentage: n stills at the middles of n equal parts, e.g.
    /// 4 stills give "12.5%,37.5%,62.5%,87.5%".
    /// </summary>
    public class PercentageTimeBase : ITimeBase
    {
        private readonly int _parts;
        private readonly int _stills;

        public PercentageTimeBase(int parts, int stills)
        {
            _parts = parts;
            _stills = stills;
        }

        public override string ToString()
        {
            return string.Join(",", Enumerable.Range(0, _stills).Select(i => (100.0 * (i + 0.5) / _parts).ToString(CultureInfo.InvariantCulture) + "%"));
        }
    }

    /// <summary>
    /// Stills at the given frames.
    /// </summary>
    public class FramesTimeBase : ITimeBase
    {
        public long[] Frames { get; }

        public FramesTimeBase(params long[] frames)
        {
            Frames = frames;
        }

        public override string ToString()
        {
            return string.Join(",", Frames);
        }
    }
}
