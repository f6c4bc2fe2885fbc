namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class ByteFormatting
    {
        private static readonly string[] _units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Size text in 1024 steps with up to two decimals, e.g. 1536 gives "1.5 KB" and 0 gives
        /// "0 bytes".
        /// </summary>
        public static string FormatAsExplorerFileSize(this long bytes)
        {
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < _units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? $"{bytes} {_units[0]}" : $"{Math.Round(size, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)} {_units[unit]}";
        }
    }
}
