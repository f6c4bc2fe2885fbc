/*
 * Kinds of file property a filter rule can test, one per member.
 */
namespace Resources.Types
{
    public enum FilterType
    {
        PATH,
        EXTENSION,
        SIZE,
        HIDDEN,
        SYMLINK,
        REGEX
    }
}
