/*
 * Filter rule that tests a file's Hidden attribute and can be chained to a linked rule; the base
 * class combines this rule's result with the linked rule's result using that rule's operator.
 */
using System;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleHidden : FilterRuleBase, IFilterRule
    {
        #region IFilterRule Members


        /// <summary>
        /// true: rule passes
        /// false: rule fails
        /// null: rule does not effect (not configured) </summary>
        public bool? Passes(IFileSystemInformation fileSystemInformation)
        {
            // Any exception thrown while evaluating, here or in the linked chain, yields false
            // instead of propagating.
            try
            {
                // first check if linked filter rule (AND) passes
                bool? passesLinkedFilterRule = (LinkedFilterRule != null) ? LinkedFilterRule.Passes(fileSystemInformation) : null;

                // reset condition result
                var conditionResult = false;

                // check for fail criteria
                switch (ComparisonType)
                {
                    // Comparison types other than these two leave conditionResult false.
                    case FilterRuleComparisonType.IsHidden:
                        // Masking keeps only the Hidden bit, so other attributes such as ReadOnly
                        // don't affect the test.
                        conditionResult = (fileSystemInformation.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                        break;
                    case FilterRuleComparisonType.IsNotHidden:
                        conditionResult = !((fileSystemInformation.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden);
                        break;
                }

                return Passes(conditionResult, passesLinkedFilterRule, LinkedFilterRule?.Operator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the linked chain is copied recursively to
        /// keep the copy independent of the original.
        /// </summary>
        public IFilterRule DeepCopy()
        {
            var newObj = (FilterRuleHidden)MemberwiseClone();
            newObj.LinkedFilterRule = LinkedFilterRule?.DeepCopy();
            return newObj;
        }

        #endregion
    }
}
