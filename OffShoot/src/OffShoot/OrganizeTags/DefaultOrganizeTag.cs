namespace OffShoot.OrganizeTags
{
    /// <summary>
    /// A tag for one of the app's own pattern variables (SettingProvider.VAR_*).
    /// </summary>
    public class DefaultOrganizeTag : IOrganizeTag
    {
        public DefaultOrganizeTag(string variable)
        {
            Variable = variable;
        }

        public virtual string Variable { get; protected set; }
    }
}
