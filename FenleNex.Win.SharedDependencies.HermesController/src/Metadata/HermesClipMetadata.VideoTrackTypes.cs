/*
 * Models the video track part of clip metadata as read from JSON, covering sizes, timecode, codec,
 * frame rate and duration. VideoTrack also derives two values that are never serialized. Sar is
 * the display width and height reduced to lowest terms, and StartTime is a zero start carrying the
 * track's timescale. Each is built on first read and cached in a private field, so later changes
 * to DisplaySize or Timescale do not reach it.
 */
using Newtonsoft.Json;
using System;

namespace FenleNex.Win.SharedDependencies.HermesController.Metadata
{
    public class Sar
    {
        [JsonIgnore]
        public long Numerator      { get; }

        [JsonIgnore]
        public long Denominator    { get; }

        [JsonIgnore]
        public double Value        { get; set; }

        /// <summary>
        /// Divides width and height by their greatest common divisor, so 1920x1080 gives 16:9 and
        /// Value 1.777…; if both are zero the divisor is zero and the long division throws
        /// DivideByZeroException.
        /// </summary>
        public Sar(long width, long height)
        {
            (        Numerator, 
                     Denominator ) = GetAspectRatio(width, height);

            Value = (double)Numerator / Denominator;
        }
        private (long, long) GetAspectRatio(long width, long height)
        {
            // Euclid's algorithm: GCD(1920, 1080) steps through remainders 840, 240 and 120 and
            // returns 120 once the remainder reaches zero.
            long GCD(long l, long b) => b == 0 ? l : GCD(b, l % b);

            var gcd = GCD(width, height);
            return (width / gcd, height / gcd);
        }
    }
    public class Size
    {
        [JsonProperty("height")]
        public long Height { get; set; }

        [JsonProperty("width")]
        public long Width { get; set; }
    }
    public class StartTime
    {
        [JsonIgnore]
        public long Value { get; set; }

        [JsonIgnore]
        public long Timescale { get; set; }

        [JsonIgnore]
        public double Seconds { get; set; }
    }
    public class Timecode
    {
        [JsonProperty("string")]
        public string String { get; set; }

        [JsonProperty("frameRate")]
        public FrameRate FrameRate { get; set; }

        [JsonProperty("frameCount")]
        public long FrameCount { get; set; }

        [JsonProperty("drop")]
        public bool Drop { get; set; }
    }
    public class VideoTrack
    {
        private Sar _sar;
        private StartTime _startTime;

        [JsonProperty("fourCC")]
        public string FourCC { get; set; }

        [JsonProperty("codec")]
        public string Codec { get; set; }

        [JsonProperty("timescale")]
        public long Timescale { get; set; }

        [JsonProperty("displaySize")]
        public Size DisplaySize { get; set; }

        [JsonProperty("frameRate")]
        public FrameRate FrameRate { get; set; }

        [JsonProperty("duration")]
        public Duration Duration { get; set; }

        [JsonProperty("encodedSize")]
        public Size EncodedSize { get; set; }

        [JsonProperty("isRAW")]
        public bool IsRAW { get; set; }

        [JsonIgnore]
        public Sar Sar
        {
            get
            {
                // If DisplaySize is null, null is returned and nothing is cached, so a later read
                // tries again.
                if (_sar == null)
                {
                    if (DisplaySize != null)
                    {
                        _sar = new Sar(DisplaySize.Width, DisplaySize.Height);
                    }
                }
                return _sar;
            }
        }

        [JsonIgnore]
        public StartTime StartTime
        {
            get
            {
                if (_startTime == null)
                {
                    // Value and Seconds are always zero; only Timescale comes from the track.
                    _startTime = new StartTime() { Value = 0, Timescale = Timescale, Seconds = 0 };
                }
                return _startTime;
            }
        }
    }
}
