/*
 * Holds what every filter rule shares: a rule-type tag, an optional linked rule, the operator that
 * joins it and the comparison mode. It also combines one rule's result with its linked rule's
 * result. Operator and comparison live in nullable private fields that carry the JSON names, so
 * NONE is stored as null. The public properties map null back to NONE and are ignored by JSON.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleBase
    {
        [JsonProperty("filterRule")]
        public string? FilterRule { get; set; }

        [JsonConverter(typeof(EnumToEnumDescriptionConverter))]
        [JsonProperty("operator")]
        private FilterRuleOperator? _operator;

        [JsonIgnore]
        public FilterRuleOperator Operator { get => _operator ?? FilterRuleOperator.NONE; set => _operator = value == FilterRuleOperator.NONE ? null : value; }

        [JsonProperty("linkedRule")]
        public IFilterRule? LinkedFilterRule { get; set; }

        [JsonConverter(typeof(EnumToEnumDescriptionConverter))]
        [JsonProperty("comparison")]
        private FilterRuleComparisonType? _comparisonType;

        [JsonIgnore]
        public FilterRuleComparisonType ComparisonType { get => _comparisonType ?? FilterRuleComparisonType.NONE; set => _comparisonType = value == FilterRuleComparisonType.NONE ? null : value; }

        /// <summary>
        /// Runs the logic.
        /// </summary>
        /// <param name="rulePasses">Wether or not this rule passes.</param>
        /// <param name="linkedRulePasses">Wether or not the linked rule passes.</param>
        /// <param name="frOperator">The operator.</param>
        /// <returns></returns>
        public bool? Passes(bool? rulePasses, bool? linkedRulePasses, FilterRuleOperator? frOperator)
        {
            // A null result means this rule did not apply, for example to a non-file item, so the
            // linked rule's result decides alone, even if it is also null.
            if (rulePasses == null)
            {
                return linkedRulePasses;
            }

            // Without a linked result or an operator, this rule's own result stands.
            if (linkedRulePasses == null || frOperator == null)
            {
                return rulePasses;
            }

            switch (frOperator)
            {
                case FilterRuleOperator.AND:
                    return rulePasses.Value && linkedRulePasses.Value;
                case FilterRuleOperator.OR:
                    return rulePasses.Value || linkedRulePasses.Value;
                // Any other operator makes the pair fail. Example: true and false give false under
                // AND and true under OR.
                default:
                    return false;
            }
        }
    }
}
