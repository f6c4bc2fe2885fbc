namespace OffShoot.OrganizeTags
{
    /// <summary>
    /// One form a customizable tag offers in its menu: the text shown and the value that shapes the variable.
    /// </summary>
    public class CustomMenuItem
    {
        public CustomMenuItem(string header, string value)
        {
            Header = header;
            Value = value;
        }

        public string Header { get; }

        public string Value { get; }
    }
}
