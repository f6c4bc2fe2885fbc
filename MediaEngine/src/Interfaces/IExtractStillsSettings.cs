namespace MediaEngine.Interfaces
{
    /// <summary>
    /// How many stills a clip gets, and their size and image format.
    /// </summary>
    public interface IExtractStillsSettings
    {
        int NumberOfStills { get; }
        int Resolution { get; }
        string Format { get; }
    }
}
