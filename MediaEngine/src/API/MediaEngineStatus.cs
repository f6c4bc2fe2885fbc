namespace MediaEngine.API
{
    /// <summary>
    /// The engine's status reply, e.g. {"status":"UP"}.
    /// </summary>
    public class MediaEngineStatus
    {
        public string status { get; set; }
    }
}
