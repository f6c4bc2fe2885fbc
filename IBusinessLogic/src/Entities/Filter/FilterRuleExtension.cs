/*
 * Filters file-system items by file extension as one link in a chain of rules. It evaluates its
 * linked rule first and computes its own result only for files. Both results are merged through
 * the base Passes using the operator stored on the linked rule. DeepCopy clones the rule with its
 * own extensions array and a deep copy of the chain.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleExtension : FilterRuleBase, IFilterRule
    {
        [JsonProperty("extensions")]
        public string[] Extensions { get; set; }

        public FilterRuleExtension()
        {
            // Tag that marks this rule type in the serialized filterRule field.
            FilterRule = "extension";
        }

        public bool? Passes(IFileSystemInformation fileSystemInformation)
        {
            try
            {
                // The chain below is evaluated recursively first; with no linked rule this is null
                // and leaves this rule's result alone.
                var linkedPasses = LinkedFilterRule?.Passes(fileSystemInformation);

                // Stays null for items that are not files, so they defer to the linked rule.
                bool? filterRulePasses = null;
                if (fileSystemInformation is IFileInformation fileInformation)
                {
                    switch (ComparisonType)
                    {
                        // An extension passes if it equals any entry, ignoring case. An empty
                        // array gives false here and true for EXCEPT.
                        case FilterRuleComparisonType.INCLUDE:
                            filterRulePasses = Extensions
                                .Any(ext => fileInformation.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase));
                            break;
                        case FilterRuleComparisonType.EXCEPT:
                            filterRulePasses = Extensions
                                .All(ext => !fileInformation.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase));
                            break;
                        default:
                            filterRulePasses = false;
                            break;
                    }
                }

                // The operator comes from the linked rule, so each link states how it joins the
                // rule holding it.
                return Passes(filterRulePasses, linkedPasses, LinkedFilterRule?.Operator);
            }
            catch (Exception)
            {
                // Any exception during evaluation makes the item fail the filter.
                return false;
            }
        }
        public IFilterRule DeepCopy()
        {
            // MemberwiseClone shares the array and the linked rule, so both are replaced below to
            // make the copy independent.
            var deepCopy = (FilterRuleExtension)MemberwiseClone();
            deepCopy.Extensions = new string[Extensions.Length];
            Extensions.CopyTo(deepCopy.Extensions, 0);
            deepCopy.LinkedFilterRule = LinkedFilterRule?.DeepCopy();

            return deepCopy;
        }
    }

}
