using System.Windows.Controls;
using System.Windows.Input;
using IBusinessLogic.Entities.Review;

namespace OffShoot.Review;

/// <summary>
/// One review field (its DataContext): the header and the editor of its kind. Leaving the field checks it, so a
/// mandatory field left empty shows as invalid.
/// </summary>
public partial class ReviewField : UserControl
{
    public ReviewField()
    {
        InitializeComponent();
    }

    private void ReviewField_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        (DataContext as IReviewField)?.Validate();
    }
}
