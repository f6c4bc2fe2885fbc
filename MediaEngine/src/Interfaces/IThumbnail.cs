namespace MediaEngine.Interfaces
{
    /// <summary>
    /// A still of a clip; a placeholder stands in for one not yet extracted.
    /// </summary>
    public interface IThumbnail
    {
    }
}
