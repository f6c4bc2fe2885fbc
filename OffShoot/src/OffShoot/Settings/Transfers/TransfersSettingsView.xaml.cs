/*
 * Code-behind for the transfers settings view that handles keyboard input for the checkpoint
 * source-names box. Enter, Return or Escape moves focus off the box. Typed characters that are
 * forbidden in folder names, apart from wildcards, are rejected before they reach it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;

namespace OffShoot.Settings.Transfers
{
    /// <summary>
    /// Interaction logic for TransfersSettingsView.xaml
    /// </summary>
    public partial class TransfersSettingsView
    {
        public TransfersSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every listed key only drops focus; nothing in this handler saves or restores the text.
        /// </summary>
        private void Setting_CheckpointAutoEnableSourceNames_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                ClearKeyboardFocus();
            }
        }

        private void ClearKeyboardFocus()
        {
            // Hands focus to a parent element through UIHelper, which takes it away from the text
            // box.
            UIHelper.SetFocusToParent(this);
        }

        private void Setting_CheckpointAutoEnableSourceNames_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled on PreviewTextInput discards the composed text, so a forbidden
            // folder character never enters the box. Wildcard characters are excluded from the
            // check and still get through.
            if (e.Text.ContainsAny(StringComparison.InvariantCultureIgnoreCase, CharacterFormatting.ForbiddenFolderCharactersExceptWildCard))
            {
                e.Handled = true;
            }
        }
    }
}
