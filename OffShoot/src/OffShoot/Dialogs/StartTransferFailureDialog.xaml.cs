using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.Browser;

namespace OffShoot.Dialogs
{
    /// <summary>
    /// Interaction logic for StartTransferFailureDialog.xaml
    /// </summary>
    public partial class StartTransferFailureDialog : Window
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public StartTransferFailureDialog(CanNotStartTransferInformation cannotStartTransferInformation) : this()
        {

            if (cannotStartTransferInformation == null)
            {
                // The message passed to ArgumentNullException becomes the parameter name.
                throw new ArgumentNullException("CannotStartTransferInformation is null");
            }

            // UserMessage has no change notification, and the private constructor already set the
            // DataContext, so it is set again here for the binding to read the message.
            this.UserMessage            = cannotStartTransferInformation.GetUserMessage();
            this.DataContext            = null;
            this.DataContext            = this;
        }


        /// <summary>
        /// The public constructor chains here, so InitializeComponent runs before UserMessage is
        /// set and the DataContext points at this window.
        /// </summary>
        private StartTransferFailureDialog()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        public string UserMessage { get; private set; }

        private void Button_OkClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_OpenInExplorerClick(Object sender, RoutedEventArgs e)
        {

        }


    }
}
