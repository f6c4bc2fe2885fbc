/*
 * Initialize is the only place State and Text are set, so each call replaces the last message, and
 * the order of its checks lets a trial or a missing licence hide any update or test-release
 * notice. Visible follows State and is false only for None.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FenleNex.Win.SharedDependencies.UIComponents.Components.Ribbon.ViewModels
{
    /// <summary>
    /// The ribbon at the top of the app: one message chosen from the RibbonInfo (first the licence, then updates,
    /// then a test release), and a click that tells the app which state was clicked.
    /// </summary>
    public class RibbonViewModel : ObservableObject
    {
        private RibbonState _state;
        private string _text;

        public RibbonViewModel()
        {
            // State is read when the command runs, so a click reports whatever Initialize set
            // last.
            ClickCommand = new RelayCommand(() => ButtonClicked?.Invoke(State));
        }

        public event Action<RibbonState> ButtonClicked;

        public RibbonState State
        {
            get => _state;
            private set
            {
                SetProperty(ref _state, value);
                // Visible is computed from State and has no setter, so its change must be raised
                // here for bindings to update.
                OnPropertyChanged(nameof(Visible));
            }
        }

        public string Text
        {
            get => _text;
            private set => SetProperty(ref _text, value);
        }

        public bool Visible => State != RibbonState.None;

        public ICommand ClickCommand { get; }

        public void Initialize(RibbonInfo ribbonInfo)
        {
            if (!ribbonInfo.Licensed && ribbonInfo.Trial)
            {
                Text = $"Trial: {ribbonInfo.NumberOfDaysLeftInTrial} days left";
                State = RibbonState.UserInTrial;
            }
            else if (!ribbonInfo.Licensed)
            {
                Text = ribbonInfo.UnlicensedText;
                State = RibbonState.UserNotLicensed;
            }
            else if (ribbonInfo.NumberOfUpdates > 0)
            {
                // Example: 1 update gives the singular text and 3 gives "3 new versions are
                // available"; a count of 0 falls through to the release-type check.
                Text = ribbonInfo.NumberOfUpdates == 1 ? "A new version is available" : $"{ribbonInfo.NumberOfUpdates} new versions are available";
                State = RibbonState.NewReleaseAvailable;
            }
            else if (ribbonInfo.RibbonReleaseType != RibbonReleaseType.Stable)
            {
                Text = $"{ribbonInfo.RibbonReleaseType} {ribbonInfo.RunningVersion}: send feedback";
                State = RibbonState.BetaVersion;
            }
            else
            {
                Text = string.Empty;
                State = RibbonState.None;
            }
        }
    }
}
