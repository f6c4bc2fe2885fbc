namespace FenleNex.Win.SharedDependencies.Utilities.SentryHelper
{
    /// <summary>
    /// A log file to attach to a crash report. A subclass writes the file in its constructor and sets FileName;
    /// FileName stays null when there is nothing to attach.
    /// </summary>
    public abstract class SentryAttachment
    {
        public string FileName { get; set; }
    }
}
