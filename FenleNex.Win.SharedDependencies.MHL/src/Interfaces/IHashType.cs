namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    /// <summary>
    /// Marks a per-file hash record: FileHashInfo, the ASC MHL HashType and the legacy Hash.
    /// Readers type-test it to the concrete record.
    /// </summary>
    public interface IHashType
    {
    }
}
