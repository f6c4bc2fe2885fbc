// Stand-in for QuickConverter (package not served): EquationTokenizer.AddNamespace, which App calls at start to make
// the namespaces of the given types known to {qc:...} bindings. No XAML of the app uses qc:, so the namespaces are
// only kept.
namespace QuickConverter
{
    public static class EquationTokenizer
    {
        private static readonly HashSet<string> _namespaces = new HashSet<string>();

        public static void AddNamespace(Type type)
        {
            lock (_namespaces)
                _namespaces.Add(type.Namespace);
        }
    }
}
