/*
 * Defines the settings data stored as JSON: a required Version and an unsaved RootPath in the
 * base, plus two model properties that raise PropertyChanged only when their value really changes.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace HedgeEnabled.JsonModel
{
    public class HedgeEnabledBase
    {
        /// <summary>
        /// With JsonRequired, deserialization throws when the stored JSON has no Version.
        /// </summary>
        [JsonRequired]
        [JsonProperty("Version")]
        public int Version;

        [JsonIgnore]
        public string RootPath;

        public HedgeEnabledBase(int version)
        {
            this.Version = version;
        }
    }

    [Serializable]
    public class HedgeEnabledModel : HedgeEnabledBase, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("AutoDestination")]
        public bool AutoDestinationEnabled
        {
            get
            {
                return _autoDestinationEnabled;
            }
            set
            {
                if (_autoDestinationEnabled != value)
                {
                    _autoDestinationEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonProperty("SelectedPath")]
        public string SelectedPath
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                if (_selectedPath != value)
                {
                    _selectedPath = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _autoDestinationEnabled;
        private string _selectedPath;

        private static int GetLatestVersion { get { return 1; } }

        /// <summary>
        /// Json.NET passes the stored Version here, then fills the properties through their
        /// setters, which raise PropertyChanged for each non-default value.
        /// </summary>
        [JsonConstructor]
        public HedgeEnabledModel(int version) : base(version)
        {
        }

        /// <summary>
        /// Setting SelectedPath from null to empty raises PropertyChanged once, before anyone can
        /// have subscribed.
        /// </summary>
        public HedgeEnabledModel(string rootPath) : base(GetLatestVersion)
        {
            RootPath = rootPath;
            AutoDestinationEnabled = false;
            SelectedPath = string.Empty;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, such as SelectedPath.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
