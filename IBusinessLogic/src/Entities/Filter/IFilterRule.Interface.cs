/*
 * Declares a file filter rule made of a rule text, an operator, a comparison type and an optional
 * linked rule, tested against file system information.
 */
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public interface IFilterRule
    {
        string FilterRule { get; set; }
        FilterRuleOperator Operator { get; set; }
        FilterRuleComparisonType ComparisonType { get; set; }
        IFilterRule LinkedFilterRule { get; set; }

        /// <summary>
        /// Returns a nullable bool, so the result may be true, false or null.
        /// </summary>
        bool? Passes(IFileSystemInformation fileSystemInformation);
        IFilterRule DeepCopy();
    }
}
