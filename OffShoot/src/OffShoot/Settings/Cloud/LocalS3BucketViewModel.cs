/*
 * Extends a stored LocalS3Bucket with what the cloud list needs to show it. It adds a
 * ConnectionError visibility that raises change notification, a label that falls back to Location
 * when Label is null, and a disk image chosen by S3Provider.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using IBusinessLogic.Entities.Storage;
using Resources.Types;

namespace OffShoot.Settings.Cloud
{
    public class LocalS3BucketViewModel: LocalS3Bucket, INotifyPropertyChanged 
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private Visibility _connectionError;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Visibility ConnectionError
        {
            get
            {
                return _connectionError;
            }
            set
            {
                _connectionError = value;
                NotifyPropertyChanged(nameof(ConnectionError));
            }
        }

        /// <summary>
        /// Computed on every read. NotifyPropertyChanged here is raised only for ConnectionError.
        /// </summary>
        public string ViewLabel
        {
            get
            {
                // Only null falls back to Location; an empty Label is shown as empty.
                return Label ?? Location;
            }
        }

        public BitmapImage DiskImage
        {
            get
            {
                // AWS gets its own image, and every other provider value gets the generic S3
                // image.
                switch (S3Provider)
                {
                    case S3ProviderType.AWS:
                        return UIDefines.DiskImageAWS;
                    default:
                        return UIDefines.DiskImageGenericS3;
                }
            }
        }
    }
}
