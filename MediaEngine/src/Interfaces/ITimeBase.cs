namespace MediaEngine.Interfaces
{
    /// <summary>
    /// Where in a clip stills are taken; sent to the engine as its text.
    /// </summary>
    public interface ITimeBase
    {
    }
}
