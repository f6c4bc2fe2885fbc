namespace FenleNex.Win.SharedDependencies.Utilities.Dictionary
{
    public static class DictionaryHelper
    {
        /// <summary>
        /// Returns a new dictionary with the entries of the left one and then of the others; for a
        /// key found in both, the value of the right-hand dictionary wins. The inputs are left
        /// unchanged.
        /// </summary>
        public static Dictionary<TKey, TValue> MergeLeft<TKey, TValue>(this Dictionary<TKey, TValue> left, params Dictionary<TKey, TValue>[] others)
        {
            var result = new Dictionary<TKey, TValue>(left, left.Comparer);
            foreach (var other in others.Where(o => o != null))
            {
                foreach (var kvp in other)
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
            return result;
        }
    }
}
