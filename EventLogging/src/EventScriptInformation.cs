/*
 * A bindable row describing one scriptable event: its display name, its description, the setting
 * name, and the script path the user chose. Every setter raises PropertyChanged for its own
 * property. Setting ScriptPath also raises it for ScriptFileName, because that value is derived
 * from the path.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace EventLogging.Interfaces
{
    public class EventScriptInformation : INotifyPropertyChanged
    {
        private string _name;
        private string _description;
        private string _setting;
        private string _scriptPath;
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged();
            }
        }
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                NotifyPropertyChanged();
            }
        }
        public string Setting
        {
            get { return _setting; }
            set
            {
                _setting = value;
                NotifyPropertyChanged();
            }
        }
        public string ScriptPath
        {
            get { return _scriptPath; }
            set
            {
                _scriptPath = value;
                NotifyPropertyChanged();
                // ScriptFileName has no setter of its own, so without this line bound views would
                // keep showing the old file name.
                NotifyPropertyChanged("ScriptFileName");

            }
        }
        /// <summary>
        /// Keeps only the file name part: a path ending in run.py gives run.py, and a null path
        /// gives null.
        /// </summary>
        public string ScriptFileName => Path.GetFileName(ScriptPath);
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing. The
        /// notification fires even when the new value equals the old one.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
