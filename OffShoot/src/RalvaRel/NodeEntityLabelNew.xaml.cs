using RalvaRel.UiUtils;

namespace RalvaRel
{
    /// <summary>
    /// Interaction logic for NodeEntityLabelNew.xaml
    /// </summary>
    public partial class NodeEntityLabelNew
    {
        /// <summary>
        /// Only loads the markup, which declares no child elements.
        /// </summary>
        public NodeEntityLabelNew()
        {
            InitializeComponent();
        }
    }
}
