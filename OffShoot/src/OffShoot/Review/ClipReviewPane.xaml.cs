using System.Windows.Controls;

namespace OffShoot.Review;

/// <summary>
/// Xaml codebehind for ClipReviewPane.xaml
/// </summary>
public partial class ClipReviewPane : UserControl
{
    public ClipReviewPane()
    {
        // Loads the XAML markup, creating the named ItemsControl ClipReviewControl.
        InitializeComponent();
    }
}
