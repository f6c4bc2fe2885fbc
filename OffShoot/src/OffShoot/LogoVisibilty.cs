namespace OffShoot
{
    /// <summary>
    /// What the drop zone's centre logo shows: nothing, the plus (drop to add) or the arrow.
    /// </summary>
    public enum LogoVisibilty
    {
        Disabled,
        Plus,
        Arrow
    }
}
