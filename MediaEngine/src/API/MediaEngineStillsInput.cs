namespace MediaEngine.API
{
    /// <summary>
    /// The stills request: which clip and where in it (input), and the size, format, folder and
    /// file names of the stills (output).
    /// </summary>
    public class MediaEngineStillsInput
    {
        public StillsInput input { get; set; } = new StillsInput();
        public StillsOutput output { get; set; } = new StillsOutput();

        public class StillsInput
        {
            public string uri { get; set; }
            public long[] frames { get; set; }
            public string time { get; set; }
        }

        public class StillsOutput
        {
            public int size { get; set; }
            public string format { get; set; }
            public string uri { get; set; }
            public string filename { get; set; }
        }
    }
}
