// Stand-in for HedgeDialogComponent, the maker's dialog-service library (not served): only the members that
// OffShoot's cloud settings call. A view (UserControl) is registered for a view model; ShowDialog builds the view
// model from the given parameters followed by this service, hosts the view in a modal window with the view model
// as DataContext, and hands DialogCallbackResult to the callback when the window closes.
using System.Windows;
using System.Windows.Media;

namespace HedgeDialogComponent
{
    public interface IDialogServiceComponent
    {
        void RegisterDialog<TView, TViewModel>() where TView : FrameworkElement, new();

        void ShowDialog<TViewModel>(Action<object> callback, string title, ImageSource icon, Window owner, params object[] parameters);
    }

    public class DialogServiceComponent : IDialogServiceComponent
    {
        private readonly Dictionary<Type, Type> _views = new Dictionary<Type, Type>();

        /// <summary>
        /// The result the view model sets before it closes the dialog; null when cancelled.
        /// </summary>
        public object DialogCallbackResult { get; set; }

        /// <summary>
        /// The window of the dialog being shown; the view model closes it through DialogResult.
        /// </summary>
        public Window Dialog { get; private set; }

        public void RegisterDialog<TView, TViewModel>() where TView : FrameworkElement, new()
        {
            _views[typeof(TViewModel)] = typeof(TView);
        }

        public void ShowDialog<TViewModel>(Action<object> callback, string title, ImageSource icon, Window owner, params object[] parameters)
        {
            var view = (FrameworkElement)Activator.CreateInstance(_views[typeof(TViewModel)]);
            var viewModelParameters = (parameters ?? Array.Empty<object>()).Append(this).ToArray();
            view.DataContext = Activator.CreateInstance(typeof(TViewModel), viewModelParameters);

            DialogCallbackResult = null;
            Dialog = new Window
            {
                Content = view,
                Title = title ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (icon != null)
            {
                Dialog.Icon = icon;
            }
            if (owner != null && owner.IsLoaded)
            {
                Dialog.Owner = owner;
            }

            Dialog.ShowDialog();
            callback?.Invoke(DialogCallbackResult);
        }
    }
}
