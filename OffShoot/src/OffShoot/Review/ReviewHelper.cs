using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IBusinessLogic.Entities.Review;

namespace OffShoot.Review;

internal static class ReviewHelper
{
    /// <summary>
    /// Checks every review field shown and puts the keyboard focus in the first one that is not valid.
    /// </summary>
    public static void FocusFirstInvalidReviewField(ItemsControl control)
    {
        foreach (var field in control.Items.OfType<IReviewField>())
            field.Validate();

        var focusSet = false;
        EnumerateVisualTreeItemsControl(control, ref focusSet);
    }

    /// <summary>
    /// Depth-first walk in visual-tree order; insideReviewField stays true for every descendant of
    /// an invalid ReviewField, so controls outside one are never focused.
    /// </summary>
    private static void EnumerateVisualTreeItemsControl(DependencyObject fe, ref bool focusSet, bool insideReviewField = false)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(fe); i++)
        {
            // focusSet is shared by ref, so once any nested call focuses a control, every
            // enclosing loop stops at its next child.
            if (focusSet)
                break;

            var childComponent = VisualTreeHelper.GetChild(fe, i);

            if (childComponent is not null)
            {
                if (childComponent is ReviewField reviewField)
                {
                    if ((reviewField.DataContext as IReviewField)?.Valid == false)
                        EnumerateVisualTreeItemsControl(childComponent, ref focusSet, insideReviewField: true);
                }
                else
                {
                    switch (insideReviewField)
                    {
                        case true when (childComponent as FrameworkElement).Visibility is Visibility.Visible:
                        {
                            if (childComponent is TextBox or CheckBox or ComboBox or DatePicker)
                            {
                                _ = Keyboard.Focus(childComponent as IInputElement);
                                // Set even if Keyboard.Focus declines, so only the first matching
                                // control is ever tried.
                                focusSet = true;
                                return;
                            }

                            break;
                        }
                    }

                    if(!focusSet)
                        EnumerateVisualTreeItemsControl(childComponent, ref focusSet, insideReviewField);
                }
            }
        }
    }
}
