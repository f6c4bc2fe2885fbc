using RalvaRel.Dialogs;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace RalvaRel.Dialogs
{
  /// <summary>
  /// Interaction logic for AlertDialog.xaml
  /// </summary>
  public partial class AlertDialog : Window
  {
    /// <summary>
    /// This holds the most recently created dialog, shared by every instance. Button_Click and the
    /// timeout callback close the dialog through it.
    /// </summary>
    private static AlertDialog m_AlertDialog;

    /// <summary>
    /// This is static so the static ShowDialog and ShowCustomDialog can read it after the instance
    /// has closed. Button_Click sets it; ShowDialog and ShowCustomDialog reset it before showing.
    /// </summary>
    private static int m_Result;
    private Action[] m_Actions;
    private bool[] m_CloseOnClick;
    private int[] m_ReturnValues;

    private Action m_AlertOptOut;

    private string m_Title;
    public string Title
    {
      get => m_Title;
      set
      {
        m_Title = value;
        NotifyPropertyChanged("Title");
      }
    }

    private string m_Description;
    public string Description
    {
      get => m_Description;
      set
      {
        m_Description = value;
        NotifyPropertyChanged("Description");
      }
    }

    #region Constructors
    #region MessageBoxButtons
    public AlertDialog(Window owner, string title, string description, MessageBoxButton buttons, Tuple<bool, Action> alertOptOut = null, bool animatedSpinner = false) : this()
    {
      // The private constructor defaults to CenterOwner, which needs an owner. With no owner, the
      // dialog is centred on screen.
      if (owner == null)
      {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }
      else
      {
        // WPF throws InvalidOperationException when Owner is set to a window that cannot own this
        // one, for example one that has not been shown yet. The dialog then centres on screen
        // instead.
        try
        {
          Owner = owner;
        }
        catch (InvalidOperationException)
        {
          WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
      }

      // Title and description must not be null, because StartsWith is called on them directly. The
      // "md:" prefix switches on the inline markup.
      if (title.StartsWith("md:"))
      {
        ProcessMarkDownText(TitleBlock, title);
      }
      else
      {
        TitleBlock.Text = title;
      }

      if (description.StartsWith("md:"))
      {
        ProcessMarkDownText(DescriptionBlock, description);
      }
      else
      {
        DescriptionBlock.Text = description;
      }

      if (alertOptOut != null)
      {
        // Item1 true selects the session-only wording. Item2 is the callback run when the box is
        // ticked at click time.
        AlertOptOut.Content = (alertOptOut.Item1) ? Localization.Hedge.AlertDialogOptOutSession : Localization.Hedge.AlertDialogOptOut;
        m_AlertOptOut = alertOptOut.Item2;
        AlertOptOut.Visibility = Visibility.Visible;
      }
      else
      {
        AlertOptOut.Visibility = Visibility.Collapsed;
      }

      // The focused button is the default. OKCancel and YesNoCancel default to Cancel, and YesNo
      // to No. Any other value leaves all four buttons visible.
      switch (buttons)
      {
        case MessageBoxButton.OK:
          ButtonYes.Visibility = Visibility.Collapsed;
          ButtonNo.Visibility = Visibility.Collapsed;
          ButtonCancel.Visibility = Visibility.Collapsed;
          ButtonOk.Focus();
          break;
        case MessageBoxButton.OKCancel:
          ButtonYes.Visibility = Visibility.Collapsed;
          ButtonNo.Visibility = Visibility.Collapsed;
          ButtonCancel.Focus();
          break;
        case MessageBoxButton.YesNoCancel:
          ButtonOk.Visibility = Visibility.Collapsed;
          ButtonCancel.Focus();
          break;
        case MessageBoxButton.YesNo:
          ButtonOk.Visibility = Visibility.Collapsed;
          ButtonCancel.Visibility = Visibility.Collapsed;
          ButtonNo.Focus();
          break;
      }

      if(animatedSpinner)
      {
        AnimatedSpinner.Visibility = Visibility.Visible;
      }
    }
    #endregion

    #region string[],string[],Actions[]
    public AlertDialog(Window owner, string title, string description, Tuple<string, bool, Action>[] buttons, Tuple<bool, Action> alertOptOut = null) : this()
    {
      // Only four button slots exist, so a longer array is rejected.
      if (buttons != null && buttons.Length > 4)
      {
        throw new NotImplementedException();
      }

      if (owner == null)
      {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }
      else
      {
        try
        {
          Owner = owner;
        }
        catch (InvalidOperationException)
        {
          WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
      }

      if (title.StartsWith("md:"))
      {
        ProcessMarkDownText(TitleBlock, title);
      }
      else
      {
        TitleBlock.Text = title;
      }

      if (description.StartsWith("md:"))
      {
        ProcessMarkDownText(DescriptionBlock, description);
      }
      else
      {
        DescriptionBlock.Text = description;
      }

      if (alertOptOut != null)
      {
        AlertOptOut.Content = (alertOptOut.Item1) ? Localization.Hedge.AlertDialogOptOutSession : Localization.Hedge.AlertDialogOptOut;
        m_AlertOptOut = alertOptOut.Item2;
        AlertOptOut.Visibility = Visibility.Visible;
      }
      else
      {
        AlertOptOut.Visibility = Visibility.Collapsed;
      }

      // All four buttons are hidden first and then revealed in slot order. An empty array leaves
      // no buttons and m_Actions null.
      ButtonOk.Visibility = Visibility.Collapsed;
      ButtonCancel.Visibility = Visibility.Collapsed;
      ButtonYes.Visibility = Visibility.Collapsed;
      ButtonNo.Visibility = Visibility.Collapsed;

      buttons = buttons ?? new Tuple<string, bool, Action>[0];
      if (buttons.Length > 0)
      {
        // There is one action per button, indexed by Tag. A null action is skipped on click.
        m_Actions = buttons.Select(b => b.Item3).ToArray();
        ButtonOk.Visibility = Visibility.Visible;
        ButtonOk.Content = buttons[0].Item1;
        // When several buttons ask for focus, the last one flagged keeps it, because each Focus
        // call moves it.
        if (buttons[0].Item2)
        {
          ButtonOk.Focus();
        }
      }

      if (buttons.Length > 1)
      {
        ButtonCancel.Visibility = Visibility.Visible;
        ButtonCancel.Content = buttons[1].Item1;
        if (buttons[1].Item2)
        {
          ButtonCancel.Focus();
        }
      }

      if (buttons.Length > 2)
      {
        ButtonYes.Visibility = Visibility.Visible;
        ButtonYes.Content = buttons[2].Item1;
        if (buttons[2].Item2)
        {
          ButtonYes.Focus();
        }
      }

      if (buttons.Length > 3)
      {
        ButtonNo.Visibility = Visibility.Visible;
        ButtonNo.Content = buttons[3].Item1;
        if (buttons[3].Item2)
        {
          ButtonNo.Focus();
        }
      }
    }

    public AlertDialog(Window owner, string title, string description, Tuple<string, bool, Action, bool>[] buttons, Tuple<bool, Action> alertOptOut = null) : this()
    {
      if (buttons != null && buttons.Length > 4)
      {
        throw new NotImplementedException();
      }

      if (owner == null)
      {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }
      else
      {
        try
        {
          Owner = owner;
        }
        catch (InvalidOperationException)
        {
          WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
      }

      if (title.StartsWith("md:"))
      {
        ProcessMarkDownText(TitleBlock, title);
      }
      else
      {
        TitleBlock.Text = title;
      }

      if (description.StartsWith("md:"))
      {
        ProcessMarkDownText(DescriptionBlock, description);
      }
      else
      {
        DescriptionBlock.Text = description;
      }

      if (alertOptOut != null)
      {
        AlertOptOut.Content = (alertOptOut.Item1) ? Localization.Hedge.AlertDialogOptOutSession : Localization.Hedge.AlertDialogOptOut;
        m_AlertOptOut = alertOptOut.Item2;
        AlertOptOut.Visibility = Visibility.Visible;
      }
      else
      {
        AlertOptOut.Visibility = Visibility.Collapsed;
      }

      ButtonOk.Visibility = Visibility.Collapsed;
      ButtonCancel.Visibility = Visibility.Collapsed;
      ButtonYes.Visibility = Visibility.Collapsed;
      ButtonNo.Visibility = Visibility.Collapsed;

      buttons = buttons ?? new Tuple<string, bool, Action, bool>[0];
      if (buttons.Length > 0)
      {
        m_Actions = buttons.Select(b => b.Item3).ToArray();
        // m_CloseOnClick is indexed by Tag in the same way as m_Actions.
        m_CloseOnClick = buttons.Select(b => b.Item4).ToArray();
        ButtonOk.Visibility = Visibility.Visible;
        ButtonOk.Content = buttons[0].Item1;
        if (buttons[0].Item2)
        {
          ButtonOk.Focus();
        }
      }

      if (buttons.Length > 1)
      {
        ButtonCancel.Visibility = Visibility.Visible;
        ButtonCancel.Content = buttons[1].Item1;
        if (buttons[1].Item2)
        {
          ButtonCancel.Focus();
        }
      }

      if (buttons.Length > 2)
      {
        ButtonYes.Visibility = Visibility.Visible;
        ButtonYes.Content = buttons[2].Item1;
        if (buttons[2].Item2)
        {
          ButtonYes.Focus();
        }
      }

      if (buttons.Length > 3)
      {
        ButtonNo.Visibility = Visibility.Visible;
        ButtonNo.Content = buttons[3].Item1;
        if (buttons[3].Item2)
        {
          ButtonNo.Focus();
        }
      }
    }

    public AlertDialog(Window owner, string title, string description, Tuple<string, bool, int>[] buttons, Tuple<bool, Action> alertOptOut = null, bool animatedSpinner = false) : this()
    {
      if (buttons != null && buttons.Length > 4)
      {
        throw new NotImplementedException();
      }

      if (owner == null)
      {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }
      else
      {
        try
        {
          Owner = owner;
        }
        catch (InvalidOperationException)
        {
          WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
      }

      if (title.StartsWith("md:"))
      {
        ProcessMarkDownText(TitleBlock, title);
      }
      else
      {
        TitleBlock.Text = title;
      }

      if (description.StartsWith("md:"))
      {
        ProcessMarkDownText(DescriptionBlock, description);
      }
      else
      {
        DescriptionBlock.Text = description;
      }

      if (alertOptOut != null)
      {
        AlertOptOut.Content = (alertOptOut.Item1) ? Localization.Hedge.AlertDialogOptOutSession : Localization.Hedge.AlertDialogOptOut;
        m_AlertOptOut = alertOptOut.Item2;
        AlertOptOut.Visibility = Visibility.Visible;
      }
      else
      {
        AlertOptOut.Visibility = Visibility.Collapsed;
      }

      ButtonOk.Visibility = Visibility.Collapsed;
      ButtonCancel.Visibility = Visibility.Collapsed;
      ButtonYes.Visibility = Visibility.Collapsed;
      ButtonNo.Visibility = Visibility.Collapsed;

      if (buttons.Length > 0)
      {
        // m_Actions stays null here, so clicks only record the chosen value and close the dialog.
        m_ReturnValues = buttons.Select(b => b.Item3).ToArray();
        ButtonOk.Visibility = Visibility.Visible;
        ButtonOk.Content = buttons[0].Item1;
        if (buttons[0].Item2)
        {
          ButtonOk.Focus();
        }
      }

      if (buttons.Length > 1)
      {
        ButtonCancel.Visibility = Visibility.Visible;
        ButtonCancel.Content = buttons[1].Item1;
        if (buttons[1].Item2)
        {
          ButtonCancel.Focus();
        }
      }

      if (buttons.Length > 2)
      {
        ButtonYes.Visibility = Visibility.Visible;
        ButtonYes.Content = buttons[2].Item1;
        if (buttons[2].Item2)
        {
          ButtonYes.Focus();
        }
      }

      if (buttons.Length > 3)
      {
        ButtonNo.Visibility = Visibility.Visible;
        ButtonNo.Content = buttons[3].Item1;
        if (buttons[3].Item2)
        {
          ButtonNo.Focus();
        }
      }

      if(animatedSpinner)
      {
        AnimatedSpinner.Visibility = Visibility.Visible;
      }
    }
    #endregion

    #region Private Initialiser
    /// <summary>
    /// Every public constructor chains here first. InitializeComponent must run before any named
    /// element is touched.
    /// </summary>
    private AlertDialog() : base()
    {
      InitializeComponent();

      // Each Tag is a button's position in the caller's array: OK is 0, Cancel is 1, Yes is 2 and
      // No is 3. This matches the order the custom constructors fill the buttons. Button_Click
      // uses the Tag to index m_Actions, m_ReturnValues and m_CloseOnClick.
      ButtonOk.Tag = 0;
      ButtonCancel.Tag = 1;
      ButtonYes.Tag = 2;
      ButtonNo.Tag = 3;

      m_Actions = null;

      WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }
    #endregion
    #endregion

    #region Public Methods
    #region Show Methods
    /// <summary>
    /// Shows the popup window with the given button layout and displays the given title and description,
    /// with the option to supply an Action for when the user indicates they do not wish to see the dialog
    /// again
    /// AWAITS
    /// </summary>
    /// <param name="owner">Whoever's calling it</param>
    /// <param name="title">Title of the popup</param>
    /// <param name="description">Description of the popup</param>
    /// <param name="buttons">Button layout</param>
    /// <param name="alertOptOut">Whether or not to prompt them (and how) on whether to not see the dialog again
    /// the callback action is ONLY CALLED IF THEY INDICATE TO NOT SEE THIS DIALOG AGAIN
    /// The boolean tells us whether it's only temporarily for the session still (regardless of opt in or out)</param>
    /// <returns>The button the user clicked, or Cancel if there is no application</returns>
    /// Where None=0; OK=1; Cancel=2; Yes=6; No=7
    public static MessageBoxResult ShowDialog(DependencyObject owner, string title, string description, MessageBoxButton buttons, Tuple<bool, Action> alertOptOut = null)
    {
      // Dispatcher.Invoke runs on the UI thread and blocks the caller until the modal dialog
      // closes. With no Application, nothing is shown and Cancel is returned.
      return Application.Current == null ? MessageBoxResult.Cancel : (MessageBoxResult)Application.Current.Dispatcher.Invoke(delegate ()
      {
        m_AlertDialog = new AlertDialog(owner != null ? Window.GetWindow(owner) : null, title, description, buttons, alertOptOut)
        {
        };
        m_Result = (int)MessageBoxResult.None;
        m_AlertDialog.ShowDialog();
        return m_Result;
      });
    }

    /// <summary>
    /// Shows the popup window with the given button layout and displays the given title and description,
    /// with the option to supply an Action for when the user indicates they do not wish to see the dialog
    /// again
    /// AWAITS
    /// </summary>
    /// <param name="owner">Whoever's calling it</param>
    /// <param name="title">Title of the popup</param>
    /// <param name="description">Description of the popup</param>
    /// <param name="buttons">Button layout</param>
    /// <param name="alertOptOut">Whether or not to prompt them (and how) on whether to not see the dialog again
    /// the callback action is ONLY CALLED IF THEY INDICATE TO NOT SEE THIS DIALOG AGAIN
    /// The boolean tells us whether it's only temporarily for the session still (regardless of opt in or out)</param>
    /// <returns>The return value of the button the user clicked, or -1 if there is no application</returns>
    public static int ShowCustomDialog(DependencyObject owner, string title, string description, Tuple<string, bool, int>[] buttons, Tuple<bool, Action> alertOptOut = null)
    {
      // With no Application, nothing is shown and -1 is returned, so -1 should not be used as a
      // button's return value.
      return Application.Current == null ? -1 : Application.Current.Dispatcher.Invoke(delegate()
      {
        m_Result = -1;
        m_AlertDialog = new AlertDialog(owner != null ? Window.GetWindow(owner) : null, title, description, buttons, alertOptOut)
        {
        };
        m_AlertDialog.ShowDialog();
        return m_Result;
      });
    }
    /// <summary>
    /// Shows the popup window with the given button layout and displays the given title and description,
    /// with the option to supply an Action for when the user indicates they do not wish to see the dialog
    /// again
    /// DOESN'T AWAIT</summary>
    /// <param name="owner">Whoever's calling it</param>
    /// <param name="title">Title of the popup</param>
    /// <param name="description">Description of the popup</param>
    /// <param name="buttons">Button layout</param>
    /// <param name="alertOptOut">Whether or not to prompt them (and how) on whether to not see the dialog again
    /// the callback action is ONLY CALLED IF THEY INDICATE TO NOT SEE THIS DIALOG AGAIN
    /// The boolean tells us whether it's only temporarily for the session still (regardless of opt in or out)</param>
    public static void Show(DependencyObject owner, string title, string description, MessageBoxButton buttons, Tuple<bool, Action> alertOptOut = null)
    {
      // BeginInvoke only queues the dialog and returns at once, so no result is available to the
      // caller. With no Application, nothing is shown.
      Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
      {
        m_AlertDialog = new AlertDialog(owner != null ? Window.GetWindow(owner) : null, title, description, buttons, alertOptOut);
        m_AlertDialog.ShowDialog();
      }), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Shows the popup window with the given button layout and displays the given title and description,
    /// with the option to supply an Action for when the user indicates they do not wish to see the dialog
    /// again
    /// DOESN'T AWAIT</summary>
    /// <param name="owner">Whoever's calling it</param>
    /// <param name="title">Title of the popup</param>
    /// <param name="description">Description of the popup</param>
    /// <param name="buttons">Button layout</param>
    /// <param name="alertOptOut">Whether or not to prompt them (and how) on whether to not see the dialog again
    /// the callback action is ONLY CALLED IF THEY INDICATE TO NOT SEE THIS DIALOG AGAIN
    /// The boolean tells us whether it's only temporarily for the session still (regardless of opt in or out)</param>
    public static void Show(DependencyObject owner, string title, string description, Tuple<string, bool, Action>[] buttons = null, Tuple<bool, Action> alertOptOut = null)
    {
      Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
      {
        m_AlertDialog = new AlertDialog(owner != null ? Window.GetWindow(owner) : null, title, description, buttons, alertOptOut);
        m_AlertDialog.ShowDialog();
      }), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Shows the popup window with the given button layout and displays the given title and description,
    /// with the option to supply an Action for when the user indicates they do not wish to see the dialog
    /// again
    /// DOESN'T AWAIT</summary>
    /// <param name="owner">Whoever's calling it</param>
    /// <param name="title">Title of the popup</param>
    /// <param name="description">Description of the popup</param>
    /// <param name="buttons">Button layout</param>
    /// <param name="alertOptOut">Whether or not to prompt them (and how) on whether to not see the dialog again
    /// the callback action is ONLY CALLED IF THEY INDICATE TO NOT SEE THIS DIALOG AGAIN
    /// The boolean tells us whether it's only temporarily for the session still (regardless of opt in or out)</param>
    public static void Show(DependencyObject owner, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action timeOutAction = null, Tuple<bool, Action> alertOptOut = null)
    {
      Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
      {
        m_AlertDialog = new AlertDialog(owner != null ? Window.GetWindow(owner) : null, title, description, buttons, alertOptOut);
        m_AlertDialog.ShowDialog();
      }), DispatcherPriority.Normal);

      // Timeout is in milliseconds, because Task.Delay takes milliseconds. A timeout of -1 or a
      // null timeOutAction disables auto-close. Zero closes the dialog as soon as the queued
      // callback runs.
      if ((timeout > -1) && (timeOutAction != null))
      {
        // This is queued at Background priority, below the Normal-priority show callback. It
        // therefore runs inside the modal loop of the dialog just shown, after m_AlertDialog has
        // been set to it.
        Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
        {
          var nextAction = m_AlertDialog;
          CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
          var cancellationToken = cancellationTokenSource.Token;
          // Closing the dialog by any route cancels the delay. A dialog closed by a button
          // therefore never triggers timeOutAction.
          nextAction.Closed += (s, e) =>
          {
            cancellationTokenSource.Cancel();
          };
          // The empty catch absorbs the TaskCanceledException from a cancelled delay. It also
          // absorbs any exception thrown by Close or by timeOutAction itself.
          try
          {
            await Task.Delay(timeout, cancellationToken);
            m_AlertDialog.Close();
            m_AlertDialog = null;
            timeOutAction();
          }
          catch
          {

          }
        }), DispatcherPriority.Background);
      }
    }
    #endregion
    #endregion

    #region Events
    /// <summary>
    /// Fires when one of the buttons are clicked
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // The button's own action runs first, while the dialog is still open. Then the opt-out
      // callback runs, then the result is stored, and only then may the dialog close.
      if ((m_Actions != null) && ((int)((Button)sender).Tag <= m_Actions.Length))
      {
        m_Actions[(int)((Button)sender).Tag]?.Invoke();
      }

      // The opt-out callback runs on any button, Cancel included, but only when the box is ticked.
      // IsChecked is nullable, and only true counts.
      if (m_AlertOptOut != null)
      {
        if (AlertOptOut.IsChecked.HasValue)
        {
          if (AlertOptOut.IsChecked.Value)
          {
            m_AlertOptOut();
          }
        }
      }

      // Custom return values take precedence over the MessageBoxResult mapping. The int arrives
      // through a cast in ShowDialog or directly in ShowCustomDialog.
      if (m_ReturnValues != null)
      {
        m_Result = m_ReturnValues[(int)((Button)sender).Tag];
      }
      else if (sender == ButtonOk)
      {
        m_Result = (int)MessageBoxResult.OK;
      }
      else if (sender == ButtonYes)
      {
        m_Result = (int)MessageBoxResult.Yes;
      }
      else if (sender == ButtonNo)
      {
        m_Result = (int)MessageBoxResult.No;
      }
      else if (sender == ButtonCancel)
      {
        m_Result = (int)MessageBoxResult.Cancel;
      }
      else
      {
        m_Result = (int)MessageBoxResult.None;
      }

      // When the shared reference has been cleared, this dialog closes itself.
      if (m_AlertDialog == null)
      {
        m_AlertDialog = this;
      }

      // Only the four-item tuple overload sets m_CloseOnClick. With every other overload, each
      // click closes the dialog. A false entry keeps the dialog open, so that button's action can
      // run repeatedly.
      if ((m_CloseOnClick == null) || (m_CloseOnClick[(int)((Button)sender).Tag]))
      {
        Close();
        m_AlertDialog = null;
      }
    }
    #endregion
    #region Private Helpers
    /// <summary>
    /// Markers come in identical pairs around the styled text and do not nest. For example, "md:a
    /// *bold*b*bold* c" gives a plain "a ", a bold "b" and a plain " c".
    /// </summary>
    private void ProcessMarkDownText(TextBlock textBlock, String text)
    {
      // Clearing Text also clears the existing Inlines before runs are added.
      textBlock.Text = string.Empty;

      // This removes the three-character "md:" prefix checked by the constructors.
      text = text.Remove(0, 3); // md: at the start
      var nextInline = string.Empty;

      for (int i = 0; i < text.Length; i++)
      {
        // The length check keeps Substring inside the string near its end.
        if (((i + 6) <= text.Length) && (text.Substring(i, 6) == "*bold*"))
        {
          // Plain text gathered so far is flushed before the styled run, so the original order is
          // kept.
          textBlock.Inlines.Add(nextInline);
          nextInline = string.Empty;
          if (text.IndexOf(@"*bold*", i + 6) > -1)
          {
            textBlock.Inlines.Add(new Run(text.Substring(i + 6, text.IndexOf(@"*bold*", i + 6) - i - 6)) { FontWeight = FontWeights.Bold });
            // This points i at the last character of the closing marker, and the loop's i++ then
            // steps past it. With a 6-character marker, a closing marker at 10 gives i = 15, and
            // scanning resumes at 16.
            i = text.IndexOf(@"*bold*", i + 6) + 5;
          }
        }
        else if (((i + 8) <= text.Length) && (text.Substring(i, 8) == "*italic*"))
        {
          textBlock.Inlines.Add(nextInline);
          nextInline = string.Empty;
          if (text.IndexOf(@"*italic*", i + 8) > -1)
          {
            textBlock.Inlines.Add(new Run(text.Substring(i + 8, text.IndexOf(@"*italic*", i + 8) - i - 8)) { FontStyle = FontStyles.Italic });
            i = text.IndexOf(@"*italic*", i + 8) + 7;
          }
        }
        else if (((i + 11) <= text.Length) && (text.Substring(i, 11) == "*underline*"))
        {
          textBlock.Inlines.Add(nextInline);
          nextInline = string.Empty;
          if (text.IndexOf(@"*underline*", i + 11) > -1)
          {
            textBlock.Inlines.Add(new Run(text.Substring(i + 11, text.IndexOf(@"*underline*", i + 11) - i - 11)) { TextDecorations = TextDecorations.Underline });
            i = text.IndexOf(@"*underline*", i + 11) + 10;
          }
        }
        else if (((i + 15) <= text.Length) && (text.Substring(i, 15) == "*strikethrough*"))
        {
          textBlock.Inlines.Add(nextInline);
          nextInline = string.Empty;
          if (text.IndexOf(@"*strikethrough*", i + 15) > -1)
          {
            textBlock.Inlines.Add(new Run(text.Substring(i + 15, text.IndexOf(@"*strikethrough*", i + 15) - i - 15)) { TextDecorations = TextDecorations.Strikethrough });
            i = text.IndexOf(@"*strikethrough*", i + 15) + 14;
          }
        }
        else
        {
          nextInline += text[i];
        }
      }
      // Plain text after the last marker is added here.
      if(nextInline.Length > 0) textBlock.Inlines.Add(nextInline);
    }
    #endregion

    #region PropertyChangedEventHandler implementation
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name when no argument is given. The setters above
    /// pass their names explicitly.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
  }
}
