namespace OffShoot.OrganizeTags
{
    /// <summary>
    /// A tag the user made ("+" on the Organize tab), stored with its braces in CustomOrganizeElements; it can be
    /// deleted from its menu.
    /// </summary>
    public class CustomOrganizeTag : IOrganizeTag
    {
        public CustomOrganizeTag(string variable)
        {
            Variable = variable;
        }

        public string Variable { get; }
    }
}
