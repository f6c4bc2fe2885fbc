/*
 * Picks a data template for a job item from its runtime type: one of two settable templates, or
 * whatever the base selector returns.
 */
using System.Windows;
using System.Windows.Controls;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Job;

namespace OffShoot
{
    /// <summary>
    /// Template selector for different job types
    /// </summary>
    public class JobTypeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TransferTemplate { get; set; }
        public DataTemplate MhlVerificationTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The checks run in order, so an item implementing both interfaces gets the transfer
            // template. An unset template property returns null.
            if (item is ITransfer)
            {
                return TransferTemplate;
            }
            else if (item is IMhlVerificationJob)
            {
                return MhlVerificationTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
