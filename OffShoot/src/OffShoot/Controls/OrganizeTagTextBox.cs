using System.Windows.Controls;

namespace OffShoot.Controls
{
    /// <summary>
    /// The label, rename and folder pattern boxes of the Organize tab: organize tags dropped on them are
    /// inserted at the caret (SettingsDialog.DropOrganizeTagInPattern).
    /// </summary>
    public class OrganizeTagTextBox : TextBox
    {
        public void InsertText(string text)
        {
            int caretIndex = CaretIndex;
            Text = Text.Insert(caretIndex, text);
            CaretIndex = caretIndex + text.Length;
        }
    }
}
