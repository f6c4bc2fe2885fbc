namespace FenleNex.Win.SharedDependencies.Utilities.Comparers
{
    /// <summary>
    /// An equality comparer from a function, e.g. to compare items by one property. All items share one hash code,
    /// so the function alone decides.
    /// </summary>
    public class InlineEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;

        public InlineEqualityComparer(Func<T, T, bool> equals)
        {
            _equals = equals;
        }

        public bool Equals(T x, T y) => _equals(x, y);

        public int GetHashCode(T obj) => 0;
    }
}
