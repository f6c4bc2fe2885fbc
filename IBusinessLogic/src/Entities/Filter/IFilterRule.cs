/*
 * Converts filter rules between three forms: semicolon-and-space separated strings, arrays of rule
 * objects, and JSON. The Validate string methods normalize typed text. ToFilterRules and
 * ToFilterRulesFileNameWildCard run the matching array validation on the rules they build. Reading
 * JSON picks the rule class from each object's filterRule name. Pass evaluates an array against
 * one file; the To lookups inspect only top-level rules, while validation walks each linked chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace IBusinessLogic.Entities.Filter
{
    public static class FilterRuleHelper
    {
        /// <summary>
        /// Values of the filterRule JSON property, matched ignoring case in ToRules to choose the
        /// rule class.
        /// </summary>
        public const string EXTENSION = "extension";
        public const string FILENAME_WILDCARD = "filenameWildcard";
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #region Helper Methods

        /// <summary>
        /// Null entries and rules that return null are skipped. The first true returns true at
        /// once; otherwise the last definite false wins, and an empty or all-undecided array
        /// passes. For example, [false, null] gives false and [false, true] gives true.
        /// </summary>
        public static bool Pass(this IFilterRule[] filterRules, IFileSystemInformation fileSystemInformation)
        {
            bool? hasPassed = null;

            foreach (IFilterRule filterRule in filterRules)
            {
                if (filterRule == null)
                    continue;
                bool? passes = filterRule.Passes(fileSystemInformation);
                if (passes.HasValue)
                {
                    hasPassed = passes.Value;
                    if (hasPassed.Value)
                        break;
                }
            }

            return hasPassed ?? true;
        }

        /// <summary>
        /// Walks each top-level rule and its linked chain, editing wildcard arrays in place: each
        /// entry is lowercased, then replaced by its cleaned form. The result is true only when
        /// cleaning changed an entry; lowercasing alone doesn't set it. A null array throws.
        /// </summary>
        public static bool ValidateFilterRuleWildCard(IFilterRule[] filterRules)
        {
            var updated = false;

            for (var i = 0; i < filterRules.Length; i++)
            {
                IFilterRule filterRule = filterRules[i];
                while (filterRule != null)
                {
                    if (filterRule is FilterRuleFileNameWildcard)
                    {
                        var extension = filterRule as FilterRuleFileNameWildcard;
                        for (var ii = 0; ii < extension.Wildcards.Length; ii++)
                        {
                            extension.Wildcards[ii] = extension.Wildcards[ii].ToLowerInvariant();
                            if (extension.Wildcards[ii] != extension.Wildcards[ii].RemoveForbiddenFileCharactersExceptWildCard(true))
                            {
                                extension.Wildcards[ii] = extension.Wildcards[ii].RemoveForbiddenFileCharactersExceptWildCard(true);
                                updated = true;
                            }
                        }
                    }
                    filterRule = filterRule.LinkedFilterRule;
                }
            }

            return updated;
        }

        /// <summary>
        /// Same walk as ValidateFilterRuleWildCard, for extension rules, bringing each entry in
        /// place to one lowercase, dot-prefixed suffix; returns true if cleaning, cutting or
        /// prefixing changed any entry.
        /// </summary>
        public static bool ValidateFilterRule(IFilterRule[] filterRules)
        {
            var updated = false;

            for (var i = 0; i < filterRules.Length; i++)
            {
                IFilterRule filterRule = filterRules[i];
                while (filterRule != null)
                {
                    if (filterRule is FilterRuleExtension)
                    {
                        var extension = filterRule as FilterRuleExtension;
                        for (var ii = 0; ii < extension.Extensions.Length; ii++)
                        {
                            extension.Extensions[ii] = extension.Extensions[ii].ToLowerInvariant();
                            if (extension.Extensions[ii] != extension.Extensions[ii].RemoveForbiddenFileCharacters(true))
                            {
                                extension.Extensions[ii] = extension.Extensions[ii].RemoveForbiddenFileCharacters(true);
                                updated = true;
                            }
                            // A dot after position 0 means more than a bare suffix, so only the
                            // part from the last dot is kept: archive.tar.gz becomes .gz, while
                            // .txt is left as it is.
                            if (extension.Extensions[ii].LastIndexOf('.') > 0)
                            {
                                extension.Extensions[ii] = extension.Extensions[ii].Substring(extension.Extensions[ii].LastIndexOf('.'));
                                updated = true;
                            }
                            // Entries without a leading dot get one, so txt becomes .txt, and an
                            // empty entry becomes a lone dot.
                            if (!extension.Extensions[ii].StartsWith("."))
                            {
                                extension.Extensions[ii] = "." + extension.Extensions[ii];
                                updated = true;
                            }
                        }
                    }
                    filterRule = filterRule.LinkedFilterRule;
                }
            }

            return updated;
        }

        /// <summary>
        /// Splits on semicolons, cleans each piece, drops pieces left empty and rejoins them with
        /// "; ". A trailing semicolon or space in the input is restored so the typed ending
        /// survives; only one of these can apply, since a string has one last character. Null input
        /// throws.
        /// </summary>
        public static string ValidateFileNameWithWildCardString(this string wildCardsString)
        {
            var wildcards = new List<string>();
            var keepFinaltoken = wildCardsString.EndsWith(";");
            var keepFinalspace = wildCardsString.EndsWith(" ");

            foreach (var wildcard in wildCardsString.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string wildCardString = wildcard.RemoveForbiddenFileCharactersExceptWildCard(true);
                if (!string.IsNullOrEmpty(wildCardString))
                {
                    wildcards.Add(wildCardString);
                }
            }

            string wildcardsString = string.Join("; ", wildcards.ToArray());

            if (keepFinaltoken)
            {
                wildcardsString += "; ";
            }

            if (keepFinalspace)
            {
                wildcardsString += " ";
            }

            // Removes every ".;" pair, including one formed where a kept piece ending in a dot
            // meets a separator.
            return wildcardsString.Replace(".;", "");
        }

        /// <summary>
        /// Each semicolon piece is trimmed of spaces and dots, cleaned, split on spaces and then on
        /// dots, and every part gets a leading dot; an inner piece tar.gz yields .tar and .gz,
        /// joined with "; ".
        /// </summary>
        public static string ValidateExtensionsString(this string extensionsString)
        {
            var extensions = new List<string>();
            var keepFinaltoken = extensionsString.EndsWith(";");
            var keepFinalspace = extensionsString.EndsWith(" ");
            // The three trailing-character flags are mutually exclusive, and each restores a
            // separator or a lone dot so the typed ending is kept.
            var onlyDot = extensionsString.EndsWith(".");

            foreach (string extensionsSplitted in extensionsString.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var extension in extensionsSplitted.Trim(new char[] { ' ', '.' }).RemoveForbiddenFileCharacters(true).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (var ext in extension.Trim('.').Split('.'))
                    {
                        extensions.Add("." + ext);
                    }
                }
            }

            string extensionsString1 = string.Join("; ", extensions.ToArray());

            if (keepFinaltoken)
            {
                extensionsString1 += ";";
            }

            if (keepFinalspace)
            {
                extensionsString1 += "; ";
            }

            // For example, a joined .txt becomes ".txt; ." here.
            if (onlyDot && extensionsString1.Length > 1)
            {
                extensionsString1 += "; .";
            }

            // Input that yields no entries but ends in a dot returns a lone dot.
            if (onlyDot && extensionsString1.Length == 0)
            {
                extensionsString1 += ".";
            }

            return extensionsString1.Replace(".;", "");
        }

        /// <summary>
        /// Only the first top-level wildcard rule is read. Trim removes semicolons at the ends but
        /// not spaces.
        /// </summary>
        public static string ToWildCardsString(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var filterRuleFileName = filterRules.FirstOrDefault(rule => rule is FilterRuleFileNameWildcard) as FilterRuleFileNameWildcard;
                if (filterRuleFileName != null)
                {
                    return string.Join("; ", filterRuleFileName.Wildcards).Trim(';');
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the rule's own array, so changing it changes the rule; null input or no match
        /// gives an empty array.
        /// </summary>
        public static string[] ToWildCardsArray(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var filterRuleFileName = filterRules.FirstOrDefault(rule => rule is FilterRuleFileNameWildcard) as FilterRuleFileNameWildcard;
                if (filterRuleFileName != null)
                {
                    return filterRuleFileName.Wildcards;
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Like ToWildCardsString, but for the first extension rule, and spaces are trimmed from
        /// the ends too.
        /// </summary>
        public static string ToExtensionsString(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var filterRuleExtension = filterRules.FirstOrDefault(rule => rule is FilterRuleExtension) as FilterRuleExtension;
                if (filterRuleExtension != null)
                {
                    return string.Join("; ", filterRuleExtension.Extensions).Trim(new char[] { ';', ' ' });
                }
            }
            return string.Empty;
        }

        public static string[] ToExtensionsArray(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var filterRuleExtension = filterRules.FirstOrDefault(rule => rule is FilterRuleExtension) as FilterRuleExtension;
                if (filterRuleExtension != null)
                {
                    return filterRuleExtension.Extensions;
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Only a whitelist wildcard rule yields INCLUDE; extension rules, blacklist wildcard rules
        /// and no rules all give NoFileFilter.
        /// </summary>
        public static FileFilterType ToFileFilterType(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var filterRuleFileName = filterRules.FirstOrDefault(rule => rule is FilterRuleFileNameWildcard) as FilterRuleFileNameWildcard;
                if (filterRuleFileName != null)
                {
                    if (filterRuleFileName.ComparisonType == FilterRuleComparisonType.IsInWhiteListFileNameWildCard)
                    {
                        return FileFilterType.INCLUDE;
                    }
                    return FileFilterType.NoFileFilter;
                }
            }
            return FileFilterType.NoFileFilter;
        }

        /// <summary>
        /// NoFileFilter builds a blacklist rule, and any other type builds a whitelist rule.
        /// Entries are split only on the exact "; " pair. ValidateFilterRule then normalizes them:
        /// an entry doc that cleaning leaves unchanged becomes .doc. Null or empty input gives an
        /// empty array.
        /// </summary>
        public static IFilterRule[] ToFilterRules(this string extensionsString, FileFilterType fileFilterType)
        {
            var filterRules = new IFilterRule[0];

            if (!string.IsNullOrEmpty(extensionsString))
            {
                var filterRuleExtension = new FilterRuleExtension();
                filterRuleExtension.ComparisonType = (fileFilterType == FileFilterType.NoFileFilter) ? FilterRuleComparisonType.IsNotInBlackListFileNameExtension : FilterRuleComparisonType.IsInWhiteListFileNameExtension;
                filterRuleExtension.Extensions = extensionsString.Trim(new char[] { ';', ' ' }).Split(new string[] { "; " }, StringSplitOptions.RemoveEmptyEntries);
                filterRules = new IFilterRule[] { filterRuleExtension };
                FilterRuleHelper.ValidateFilterRule(filterRules);
            }

            return filterRules;
        }

        /// <summary>
        /// Same as ToFilterRules, but for a single wildcard rule normalized by
        /// ValidateFilterRuleWildCard; its return value is unused because the array is edited in
        /// place.
        /// </summary>
        public static IFilterRule[] ToFilterRulesFileNameWildCard(this string fileNameWildcardString, FileFilterType fileFilterType)
        {
            var filterRules = new IFilterRule[0];

            if (!string.IsNullOrEmpty(fileNameWildcardString))
            {
                var filterRuleExtension = new FilterRuleFileNameWildcard();
                filterRuleExtension.ComparisonType = (fileFilterType == FileFilterType.NoFileFilter) ? FilterRuleComparisonType.IsNotInBlackListFileNameWildCard : FilterRuleComparisonType.IsInWhiteListFileNameWildCard;
                filterRuleExtension.Wildcards = fileNameWildcardString.Trim(new char[] { ';', ' ' }).Split(new string[] { "; " }, StringSplitOptions.RemoveEmptyEntries);
                filterRules = new IFilterRule[] { filterRuleExtension };
                FilterRuleHelper.ValidateFilterRuleWildCard(filterRules);
            }

            return filterRules;
        }

        public static string FilterRulesToJson(this IFilterRule[] filterRules)
        {
            try
            {
                // Properties whose value is null are left out of the output.
                var jsonSettings = new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                return JsonConvert.SerializeObject(filterRules, jsonSettings);
            }
            catch (Exception ex)
            {
                // A serialization failure is logged and yields an empty string instead of an
                // exception.
                _logger.Error("Exception occured in FilterRulesToJson. Message: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Null, empty or unparsable JSON gives an empty array, but a failure inside ToRules
        /// returns null, so callers can receive null.
        /// </summary>
        public static IFilterRule[] JsonToFilterRules(this string json)
        {
            try
            {
                return !string.IsNullOrEmpty(json) ? Newtonsoft.Json.Linq.JArray.Parse(json).ToRules() : new IFilterRule[] { };
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occured in JsonToFilterRules. Message: " + ex.Message);
                return new IFilterRule[] { };
            }
        }

        private static IFilterRule[] ToRules(this Newtonsoft.Json.Linq.JArray rules)
        {
            // Sized by all array elements, while the loop visits only JSON objects, so non-object
            // elements leave trailing null slots. An object naming neither known rule also leaves
            // its slot null; Pass and the Validate walks skip such nulls.
            var filterRules = new IFilterRule[rules.Count];

            try
            {
                var i = 0;
                foreach (var filterRule in rules.Children<Newtonsoft.Json.Linq.JObject>())
                {
                    // A missing filterRule property makes GetValue return null and ToString throw;
                    // the catch then turns the whole result into null.
                    var filterName = filterRule.GetValue("filterRule").ToString();

                    if (filterName.Equals(EXTENSION, StringComparison.InvariantCultureIgnoreCase))
                    {
                        filterRules[i] = filterRule.ToObject<FilterRuleExtension>();
                    }
                    else if (filterName.Equals(FILENAME_WILDCARD, StringComparison.InvariantCultureIgnoreCase))
                    {
                        filterRules[i] = filterRule.ToObject<FilterRuleFileNameWildcard>();
                    }
                    i += 1;
                }

                return filterRules;
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occured in ToRule. Message: " + ex.Message);
                return null;
            }

        }

        #endregion
    }


    #region Json Helper Classes

    /// <summary>
    /// Maps enums to and from their description text rather than their names.
    /// </summary>
    public class EnumToEnumDescriptionConverter : Newtonsoft.Json.Converters.StringEnumConverter
    {
        /// <summary>
        /// Searches FilterRuleComparisonType first, then FilterRuleOperator, ignoring case and the
        /// requested objectType, so a description found in both resolves to the comparison type. No
        /// match or a non-string token returns null.
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            var resultAsString = reader.Value as string;

            foreach (var enumName in Enum.GetNames(typeof(FilterRuleComparisonType)))
            {
                var enumValue = (FilterRuleComparisonType)Enum.Parse(typeof(FilterRuleComparisonType), enumName);
                if (enumValue.GetEnumDescription().Equals(resultAsString, StringComparison.InvariantCultureIgnoreCase))
                {
                    return enumValue;
                }
            }

            foreach (var enumName in Enum.GetNames(typeof(FilterRuleOperator)))
            {
                var enumValue = (FilterRuleOperator)Enum.Parse(typeof(FilterRuleOperator), enumName);
                if (enumValue.GetEnumDescription().Equals(resultAsString, StringComparison.InvariantCultureIgnoreCase))
                {
                    return enumValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the enum field whose name matches the value and writes its DescriptionAttribute
        /// text, or the name if there is none. A value whose ToString is not a single field name,
        /// such as an undefined number, throws ArgumentException.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var type = value.GetType();

            if (!type.IsEnum)
                throw new InvalidOperationException("Only type Enum is supported");

            var fields = type.GetFields();

            foreach (var field in fields)
            {
                if (field.Name == value.ToString())
                {
                    var attribute = System.Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;
                    writer.WriteValue(attribute != null ? attribute.Description : field.Name);
                    return;
                }
            }
            throw new ArgumentException("Enum not found");
        }
    }

    #endregion
}
