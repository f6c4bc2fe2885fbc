/*
 * Declares concrete commands as data-only classes whose public settable properties carry values
 * such as paths, labels, an email, a key, a name and a counter. Most derive from UICommand. The
 * two without properties derive from ImmediateCommand instead.
 */
namespace CommandAutomation
{
    public class RequestTrial : UICommand
    {
        public string email { get; set; }
    }

    public class Activate : UICommand
    {
        public string key { get; set; }
        public string name { get; set; }
        public string email { get; set; }
    }

    /// <summary>
    /// This class sits under ImmediateCommand rather than UICommand, so code that branches on the
    /// category base handles it apart from its neighbours here, as it does Deactivate.
    /// </summary>
    public class ClearLicense : ImmediateCommand
    {

    }

    public class Deactivate : ImmediateCommand
    {

    }

    public class SetSource : UICommand
    {
        /// <summary>
        /// This takes several paths under one label, while SetContextSource below takes a single
        /// path.
        /// </summary>
        public string[] paths { get; set; }
        public string label { get; set; }
    }
    public class SetContextSource : UICommand
    {
        public string path { get; set; }
    }

    public class SetDestination : UICommand
    {
        public string path { get; set; }
    }

    public class CopyToClipboard : UICommand
    {
        public string path { get; set; }
    }
    public class PasteFromClipboard : UICommand
    {
        public string path { get; set; }
    }

    public class Addtransfers : UICommand
    {

    }

    public class Reset : UICommand
    {
        public string[] type { get; set; }
    }

    public class Setfolderformat : UICommand
    {
        public string format { get; set; }
    }

    public class Setincrementer : UICommand
    {
        public int incrementer { get; set; }
    }

    public class OpenSettings : UICommand
    {
        public string path { get; set; }
    }

    public class Transfer : UICommand
    {
        /// <summary>
        /// Sources and destinations are held in separate arrays, with no link between their
        /// lengths.
        /// </summary>
        public string[] sourcePaths { get; set; }
        public string label { get; set; }
        public string[] destinationPaths { get; set; }
    }

    public class ReloadPresets : UICommand
    {

    }

    public class RestartTransfer : UICommand
    {
        public string id { get; set; }
    }
}
