using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using BusinessLogic.Engine;
using IBusinessLogic.Entities.Review;
using IBusinessLogic.Entities.WorkFlow;

namespace OffShoot.Review;

/// <summary>
/// The review above the transport pane: the review fields of the sources waiting to be transferred, or of the
/// selected preset while none waits. A transfer starts only once they hold what they require.
/// </summary>
public partial class ReviewPane : UserControl
{
    public ReviewPane()
    {
        InitializeComponent();

        // Sources that join or leave the review bring or take their fields.
        LANRINIAEngineProvider.Instance.TransferReviews.CollectionChanged += TransferReviews_CollectionChanged;
    }

    public bool SelectedPresetHasCustomVariablesOrSourceReview =>
        WorkFlowProvider.Instance.SelectedPreset?.HasCustomVariablesOrSourceReview() ?? false;

    /// <summary>
    /// Shows the source review fields (or the clip review fields) of the waiting sources' workflows. When the
    /// preset has changed, the waiting sources take a copy of the newly selected preset first.
    /// </summary>
    public void SetWorkFlow(bool presetChanged, bool clipReview)
    {
        var nodes = LANRINIAEngineProvider.Instance.TransferReviews.ToList();
        if (presetChanged)
        {
            nodes.ForEach(node => node.WorkFlow = WorkFlowProvider.Instance.SelectedPreset?.DeepCopy());
        }

        var workFlows = nodes.Count > 0
            ? nodes.Select(node => node.WorkFlow)
            : new[] { WorkFlowProvider.Instance.SelectedPreset };

        ReviewFieldsControl.ItemsSource = workFlows
            .Where(workFlow => workFlow != null)
            .SelectMany(workFlow => (clipReview ? workFlow.ClipReview : workFlow.SourceReview)?.Fields ?? Enumerable.Empty<IReviewField>())
            .Where(field => field is not ReviewFieldHidden)
            .ToList();
    }

    private void TransferReviews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(() => SetWorkFlow(false, false));
    }
}
