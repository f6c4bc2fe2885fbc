namespace OffShoot.OrganizeTags
{
    /// <summary>
    /// A tag of the Organize tab: the pattern variable it drops into the label, rename and folder patterns.
    /// </summary>
    public interface IOrganizeTag
    {
        string Variable { get; }
    }
}
