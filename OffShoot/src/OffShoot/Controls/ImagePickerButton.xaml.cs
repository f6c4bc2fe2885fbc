using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace OffShoot.Controls
{
    /// <summary>
    /// A button showing an image file (ImagePath): a click asks for another image (AddImageClick), the small X
    /// beside it, shown only while there is an image, removes it (RemoveImageClick). The owner changes ImagePath.
    /// </summary>
    public partial class ImagePickerButton : UserControl
    {
        public static readonly DependencyProperty ImagePathProperty =
            DependencyProperty.Register("ImagePath", typeof(string), typeof(ImagePickerButton),
            new FrameworkPropertyMetadata(null, OnImagePathChanged));

        public string ImagePath
        {
            get { return (string)GetValue(ImagePathProperty); }
            set { SetValue(ImagePathProperty, value); }
        }

        public event EventHandler AddImageClick;
        public event EventHandler RemoveImageClick;

        public ImagePickerButton()
        {
            InitializeComponent();
        }

        private static void OnImagePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ImagePickerButton)d;
            string path = e.NewValue as string;

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Loaded at once, so the file is not kept open and can be replaced or deleted.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(path);
                image.EndInit();

                picker.ImagePreview.Source = image;
                picker.RemoveButton.Visibility = Visibility.Visible;
            }
            else
            {
                picker.ImagePreview.Source = null;
                picker.RemoveButton.Visibility = Visibility.Collapsed;
            }
        }

        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            AddImageClick?.Invoke(this, EventArgs.Empty);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveImageClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
