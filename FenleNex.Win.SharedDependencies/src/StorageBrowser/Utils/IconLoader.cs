/*
 * Provides the default folder and file icons as WPF bitmaps read from pack URIs in a referenced
 * assembly. Each image is built on its first request and cached, so every later caller gets the
 * same instance.
 */
using System;
using System.Windows.Media.Imaging;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.Utils
{
    public class IconLoader
    {
        private static BitmapImage fileIcon;

        private static BitmapImage folderIcon;

        public static BitmapImage GetDefaultFolder()
        {
            if (folderIcon == null)
            {
                // BitmapImage properties must be set between BeginInit and EndInit, and the image
                // is loaded from UriSource when EndInit runs.
                folderIcon = new BitmapImage();
                folderIcon.BeginInit();
                folderIcon.UriSource = new Uri("pack://application:,,,/OffShoot.Core;component/Resources/Folder.png");
                folderIcon.EndInit();
            }
            return folderIcon;
        }

        public static BitmapImage GetDefaultFile()
        {
            if (fileIcon == null)
            {
                fileIcon = new BitmapImage();
                fileIcon.BeginInit();
                fileIcon.UriSource = new Uri("pack://application:,,,/OffShoot.Core;component/Resources/File.png");
                fileIcon.EndInit();
            }

            return fileIcon;
        }

    }
}
