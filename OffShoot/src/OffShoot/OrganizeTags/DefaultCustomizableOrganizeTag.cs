using OffShootSettings;

namespace OffShoot.OrganizeTags
{
    /// <summary>
    /// A default tag with several forms chosen from its menu: a year as YY or YYYY ({YY}, {File YY}, …), the file
    /// counter with 1 to 6 digits ({File Counter 3d} for "001", as WorkFlowHelper reads it). The first form the
    /// variable was given with is the one dragged until another is chosen.
    /// </summary>
    public class DefaultCustomizableOrganizeTag : DefaultOrganizeTag
    {
        private readonly string _baseVariable;

        public DefaultCustomizableOrganizeTag(string variable, List<CustomMenuItem> menuItems) : base(variable)
        {
            _baseVariable = variable;
            MenuItems = menuItems;
        }

        public List<CustomMenuItem> MenuItems { get; }

        /// <summary>
        /// Sets the variable to the form of the chosen menu item.
        /// </summary>
        public void Select(CustomMenuItem menuItem)
        {
            if (_baseVariable == SettingProvider.Instance.VAR_FILECOUNTER)
            {
                Variable = $"{_baseVariable.TrimEnd('}')} {menuItem.Value.Length}d}}";
            }
            else
            {
                Variable = _baseVariable.Replace("YYYY", menuItem.Value);
            }
        }
    }
}
