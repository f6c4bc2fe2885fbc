namespace OffShootSettings
{
    /// <summary>
    /// The network shares the user added by their UNC path, kept in the UNCPaths setting separated by ';'.
    /// </summary>
    public partial class SettingProvider
    {
        #region Storage

        public List<string> UNCPathList =>
            (GetValue<string>("UNCPaths") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();

        public void AddUNCPath(string uncPath)
        {
            SetValue("UNCPaths", string.Join(";", UNCPathList.Append(uncPath)));
        }

        public void RemoveUNCPath(string uncPath)
        {
            SetValue("UNCPaths", string.Join(";", UNCPathList.Where(path => !path.Equals(uncPath, StringComparison.OrdinalIgnoreCase))));
        }

        #endregion
    }
}
