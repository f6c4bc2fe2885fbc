/*
 * Keeps a preset combo box and a review-visibility flag in step with shared singleton providers.
 * The constructor subscribes to settings, preset-list, workflow and transfer-review events, and
 * their handlers rebuild the combo items, re-sync the review pane and recompute ReviewVisible. The
 * combo list holds one item per preset followed by two command entries, review toggle and edit,
 * and the selection handler treats the last two indexes as commands rather than presets. Where the
 * code sets the selection itself, it can detach the SelectionChanged handler so that a
 * programmatic change does not run a command.
 */
using BusinessLogic.Engine;
using IBusinessLogic.Entities.WorkFlow;
using Localization;
using OffShoot.UiUtils;
using OffShootSettings;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenleNex.Win.SharedDependencies.Utilities.Comparers;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;

namespace OffShoot
{
	/// <summary>
	/// Interaction logic for TransportPane.xaml
	/// </summary>
	public partial class TransportPane : UserControl, INotifyPropertyChanged
	{
		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Assigned by outside code and called with "Organize" when the edit entry is picked; if it
		/// is null, picking that entry opens nothing.
		/// </summary>
		public System.Action<string> ShowSettingDialogDelegate;

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public TransportPane()
		{
			InitializeComponent();

			// Only changes to the MoveEnabled setting pass this filter; every other settings
			// change is ignored here.
			SettingProvider.Instance.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == "MoveEnabled")
				{
					MoveEnabledSetting_PropertyChanged(s, e);
				}
			};
			WorkFlowProvider.Instance.Presets.CollectionChanged += Presets_CollectionChanged;
			WorkFlowProvider.Instance.PropertyChanged += WorkFlowProvider_PropertyChanged;
			LANRINIAEngineProvider.Instance.TransferReviews.CollectionChanged += TransferReviews_CollectionChanged;
		}

		private void MoveEnabledSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			LANRINIAEngineProvider.Instance.SetTransferPossibleAndNewTransfersCount(false);
		}

		private void TransferReviews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// if Transfers are being reviewed, the rest UI needs to update.
			DetermineReviewVisible();
		}

		private void WorkFlowProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Property names not listed here fall through with no effect.
			switch (e.PropertyName)
			{
				case nameof(WorkFlowProvider.SelectedPreset):
				{
					PopulatePresetOptions();
					ReviewPane.SetWorkFlow(false, false);
					break;
				}
				case nameof(WorkFlowProvider.OrganizeValuesAreDefault):
				{
					PopulatePresetOptions();
					ReviewPane.SetWorkFlow(false, false);
					DetermineReviewVisible();
					break;
				}
				case nameof(WorkFlowProvider.PresetsEnabled):
				{
					ReviewPane.SetWorkFlow(false, false);
					DetermineReviewVisible();
					break;
				}
				case nameof(WorkFlowProvider.ReviewVisible):
				{
					DetermineReviewVisible();
					break;
				}
			}
		}

		/// <summary>
		/// Measured from the item texts; the PresetOptions setter raises the change for it because
		/// it has no field of its own.
		/// </summary>
		public double RequiredPresetSelectionwidth => UIHelper.GetRequiredWidth(PresetOptions?.Select(cbi => cbi.Content.ToString()), new FontFamily("Segoe UI"), fontSize: 12, maxWidth: 30);

		private List<ComboBoxItem> _presetOptions;
		public List<ComboBoxItem> PresetOptions
		{
			get => _presetOptions;
			set
			{
				// Content is typed object, so == here compares references, not text; when every
				// pair matches, ItemsSource is left in place and no change events are raised.
				if (value != null && _presetOptions != null && value.SequenceEqual(_presetOptions, new InlineEqualityComparer<ComboBoxItem>((cbi1, cbi2) => cbi1.Content == cbi2.Content)))
					return;

				_presetOptions = value;
				PresetSelection.ItemsSource = PresetOptions;

				NotifyPropertyChanged(nameof(PresetOptions));
				NotifyPropertyChanged(nameof(RequiredPresetSelectionwidth));
			}
		}

		private bool _reviewVisible;
		public bool ReviewVisible
		{
			get => _reviewVisible;
			set
			{
				if (value == _reviewVisible)
					return;

				_reviewVisible = value;
				
				// Passing true lets the reselect in the rebuilt list happen with the
				// SelectionChanged handler detached.
				PopulatePresetOptions(true);

				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// An event triggered on changes to the Configure Presets dialog.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Presets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			PopulatePresetOptions();
		}

		private void PopulatePresetOptions(bool reviewVisibleChanged = false)
		{
			// When presets are not used the list is left as it was.
			if (WorkFlowProvider.Instance.PresetsUsed)
			{
				var presetOptions = new List<ComboBoxItem>();
				presetOptions.AddRange(WorkFlowProvider.Instance.Presets.Select(wfc =>
				{
					var cbi = new ComboBoxItem();
					cbi.Content = wfc.Name;
					return cbi;
				}));

				// The review entry must be second to last and the edit entry last, to match the
				// index checks in PresetSelection_SelectionChanged; with three presets, indexes 3
				// and 4 are the commands.
				presetOptions.Add(new ComboBoxItem
				{
					Content = Localized.TransportPaneReviewPreset,
					Tag = ReviewVisible,
					BorderThickness = new Thickness(0, 1, 0, 1)
				});
				presetOptions.Add(new ComboBoxItem
				{
					Content = Localized.TransportPaneEditPreset
				});

				PresetOptions = presetOptions;
				
				SetSelectedPreset(reviewVisibleChanged);
			}
		}

		private void SetSelectedPreset(bool suppressSelectionChanged = false)
		{
			var selectedPreset = WorkFlowProvider.Instance.SelectedPreset?.Name;

			// Matching is by displayed name.
			if (PresetOptions.Any(cbi => cbi.Content.ToString() == selectedPreset))
			{
				if (PresetSelection.SelectedItem?.ToString() != selectedPreset)
				{
					if(suppressSelectionChanged)
						PresetSelection.SelectionChanged -= PresetSelection_SelectionChanged;
					
					PresetSelection.SelectedItem = PresetOptions.FirstOrDefault(cbi => cbi.Content.ToString() == selectedPreset);

					if (suppressSelectionChanged)
						PresetSelection.SelectionChanged += PresetSelection_SelectionChanged;
				}
			}
			else
			{
				// Falls back to the first entry when the active preset is not in the list or there
				// is none. The handler is detached when asked, or when the list holds only the two
				// command entries, so this does not run a command.
				var detach = suppressSelectionChanged || PresetOptions.Count <= 2;
				if (detach)
					PresetSelection.SelectionChanged -= PresetSelection_SelectionChanged;
				PresetSelection.SelectedIndex = 0;
				if (detach)
					PresetSelection.SelectionChanged += PresetSelection_SelectionChanged;
			}
		}

		private void PresetSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (PresetSelection.Items.Count > 0)
			{
				// After the edit dialog is asked for, the selection is moved back to the active
				// preset so the command entry does not stay selected.
				if (PresetSelection.SelectedIndex == PresetSelection.Items.Count - 1)
				{
					ShowSettingDialogDelegate?.Invoke("Organize");
					SetSelectedPreset(suppressSelectionChanged: true);
				}
				else if (PresetSelection.SelectedIndex == PresetSelection.Items.Count - 2)
				{
					// Toggles review and stores the new value in the provider as well, then
					// restores the preset selection.
					DetermineReviewVisible(!ReviewVisible);
					SetSelectedPreset(suppressSelectionChanged: true);
				}
				else if (PresetSelection.SelectedItem != null)
				{
					// An ordinary preset is selected by its name, pushed to the review pane and
					// followed by a visibility recompute.
					WorkFlowProvider.Instance.SelectPreset((PresetSelection.SelectedItem as ComboBoxItem).Content.ToString());
					ReviewPane.SetWorkFlow(true, false);
					DetermineReviewVisible();
				}
			}
		}

		private void CancelAddTransfers_Click(object sender, RoutedEventArgs e)
		{
			LANRINIAEngineProvider.Instance.CancelNewTransfers();
			DetermineReviewVisible();
		}

		private void DetermineReviewVisible(bool? forcedValue = null)
		{
			if(forcedValue.HasValue)
			{
				ReviewVisible = forcedValue.Value;
				// A forced value is written back so the provider keeps the same flag.
				WorkFlowProvider.Instance.ReviewVisible = ReviewVisible;
			}
			else
			{
				// With presets used but PresetsEnabled false, review is hidden whatever else
				// holds; without presets, a provider flag of true while OrganizeValuesAreDefault
				// is also true shows review only if the review pane reports custom variables or
				// source review.
				ReviewVisible = WorkFlowProvider.Instance.PresetsUsed
					? WorkFlowProvider.Instance.PresetsEnabled && (WorkFlowProvider.Instance.ReviewVisible || ReviewPane.SelectedPresetHasCustomVariablesOrSourceReview)
					: (WorkFlowProvider.Instance.ReviewVisible && !WorkFlowProvider.Instance.OrganizeValuesAreDefault) || ReviewPane.SelectedPresetHasCustomVariablesOrSourceReview;
			}

			if(PresetOptions != null && PresetOptions.Count > 0)
			{
				// First throws if no item carries the review text; lists built by
				// PopulatePresetOptions always include that entry, and its Tag mirrors the current
				// flag.
				PresetOptions.First(cbi => cbi.Content.ToString() == Localized.TransportPaneReviewPreset).Tag = ReviewVisible;
			}
		}

		private void NoPresetShowHideReview_Click(object sender, RoutedEventArgs e)
		{
			// Toggles review directly for the layout without presets.
			DetermineReviewVisible(!ReviewVisible);
		}
	}
}
