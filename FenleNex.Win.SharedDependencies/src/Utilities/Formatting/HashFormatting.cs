namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class HashFormatting
    {
        /// <summary>
        /// Reverses the byte order of a hex hash, e.g. "0a1b2c" gives "2c1b0a". Null stays null.
        /// </summary>
        public static string ConvertEndianess(string hash)
        {
            if (hash == null)
            {
                return null;
            }

            var sb = new System.Text.StringBuilder(hash.Length);
            for (int i = hash.Length - 2; i >= 0; i -= 2)
            {
                sb.Append(hash, i, 2);
            }
            return sb.ToString();
        }
    }
}
