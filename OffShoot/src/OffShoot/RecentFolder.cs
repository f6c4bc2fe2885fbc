using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace OffShoot
{
    public class RecentFolder : Control
    {
        /// <summary>
        ///     Dependency property for the name of the folder
        /// </summary>
        public string FolderName
        {
            get { return (string)GetValue(FolderNameProperty); }
            set { SetValue(FolderNameProperty, value); }
        }
        public static readonly DependencyProperty FolderNameProperty =
            DependencyProperty.Register("FolderName", typeof(string), typeof(RecentFolder), new PropertyMetadata(""));



        /// <summary>
        ///     Dependency property for the path to the folder
        /// </summary>
        public string FullPath
        {
            get { return (string)GetValue(FullPathProperty); }
            set { SetValue(FullPathProperty, value); }
        }
        public static readonly DependencyProperty FullPathProperty =
            DependencyProperty.Register("FullPath", typeof(string), typeof(RecentFolder), new PropertyMetadata(""));



        /// <summary>
        ///     Dependency property for whether the folder still exists
        /// </summary>
        public bool Exists
        {
            get { return (bool)GetValue(ExistsProperty); }
            set { SetValue(ExistsProperty, value); }
        }
        public static readonly DependencyProperty ExistsProperty =
            DependencyProperty.Register("Exists", typeof(bool), typeof(RecentFolder), new PropertyMetadata(true));

        /// <summary>
        /// Exists is checked once, here, and is not updated if the folder is later created or
        /// removed. The check path is path under driveLetter.
        /// </summary>
        public RecentFolder(string driveLetter, string path)
        {
            FullPath = path;
            // Path.GetFileName returns an empty string when the path ends in a separator.
            FolderName = Path.GetFileName(path);
            Exists = Directory.Exists(Path.Combine(driveLetter, path));
        }
    }
}
