/*
 * Decides whether a file or folder item matches a configured path and hands the raw match to the
 * base class Passes, which combines it with the linked rule's verdict and operator. The linked
 * rule is evaluated first, before the item's kind is checked. Files are tested through
 * IFileInformation and folders through IDirectoryInformation. DeepCopy gives the copy its own Path
 * string and its own copy of the linked chain.
 */
using System;
using log4net;
using Newtonsoft.Json;
using Resources.Types;

using System.IO;
using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
     /// <summary>
     /// Compares file or folder paths with Path, ignoring case. Each comparison type applies only
     /// to the matching kind of item; any other combination yields false.
     /// </summary>
     public class FilterRulePath : FilterRuleBase, IFilterRule
    {
        #region Properties

        /// <summary>
        /// Serialized under the JSON key "path"; DeepCopy copies it separately from the memberwise
        /// clone.
        /// </summary>
        [JsonProperty(PropertyName = "path")]
        public string Path { get; set; }

        #endregion

        #region IFilterRule Members


        /// <summary>
        /// true: rule passes
        /// false: rule fails
        /// null: rule does not effect (not configured) </summary>
        public bool? Passes(IFileSystemInformation fileSystemInformation)
        {
            // The linked rule is called inside the try, so an exception thrown by it also makes
            // this rule return false.
            try
            {
                // first check if linked filter rule (AND) passes
                bool? passesLinkedFilterRule = (LinkedFilterRule != null) ? LinkedFilterRule.Passes(fileSystemInformation) : null;

                // reset condition result
                var conditionResult = false;

                // An item that is neither kind skips both switches and keeps conditionResult
                // false, which is still combined with the linked rule below.
                if (fileSystemInformation is IFileInformation)
                {
                    // check for fail criteria
                    switch (ComparisonType)
                    {
                        case FilterRuleComparisonType.DoesFileRootStarts:
                            // The drive or UNC root is removed first, and the leading backslashes
                            // of Path are trimmed. For example, "C:\Media\a.jpg" matches a Path of
                            // "\Media".
                            conditionResult = (fileSystemInformation as IFileInformation).FullPath.Substring(System.IO.Path.GetPathRoot((fileSystemInformation as IFileInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
                            break;
                        // An empty Path trims to "", and IndexOf of "" is 0, so Starts is true for
                        // every file and NotStarts is false. A later match still counts as not
                        // starting: "C:\Data\Media\a.jpg" with "\Media" gives index 5 and passes
                        // here.
                        case FilterRuleComparisonType.DoesFileRootNotStarts:
                            conditionResult = (fileSystemInformation as IFileInformation).FullPath.Substring(System.IO.Path.GetPathRoot((fileSystemInformation as IFileInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) != 0;
                            break;
                        case FilterRuleComparisonType.DoesFileEnd:
                            // File rules compare against the containing folder, not the file name.
                            conditionResult = System.IO.Path.GetDirectoryName((fileSystemInformation as IFileInformation).FullPath).EndsWith(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase);
                            break;
                        // EndsWith is a plain suffix test with no segment boundary, so a file in
                        // "C:\MyMedia" also ends with "Media" and this case gives false.
                        case FilterRuleComparisonType.DoesFileNotEnd:
                            conditionResult = !System.IO.Path.GetDirectoryName((fileSystemInformation as IFileInformation).FullPath).EndsWith(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase);
                            break;
                        // Contain searches the whole FullPath, drive root included, so "Media"
                        // matches "D:\Old\Media\x.png" anywhere in the path.
                        case FilterRuleComparisonType.DoesFileContain:
                            conditionResult = (fileSystemInformation as IFileInformation).FullPath.IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) >= 0;
                            break;
                        case FilterRuleComparisonType.DoesFileNotContain:
                            conditionResult = (fileSystemInformation as IFileInformation).FullPath.IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) < 0;
                            break;

                    }
                }
                else if (fileSystemInformation is IDirectoryInformation)
                {
                    // check for fail criteria
                    switch (ComparisonType)
                    {
                        // As in the file cases, the root is stripped and Path is trimmed:
                        // "D:\Media\Sub" with "\Media" leaves "Media\Sub", found at index 0.
                        case FilterRuleComparisonType.DoesFolderRootStarts:
                            conditionResult = (fileSystemInformation as IDirectoryInformation).FullPath.Substring(System.IO.Path.GetPathRoot((fileSystemInformation as IDirectoryInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
                            break;
                        case FilterRuleComparisonType.DoesFolderRootNotStarts:
                            conditionResult = (fileSystemInformation as IDirectoryInformation).FullPath.Substring(System.IO.Path.GetPathRoot((fileSystemInformation as IDirectoryInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) != 0;
                            break;
                        case FilterRuleComparisonType.DoesFolderEnd:
                            // Unlike the file cases, folder comparisons use Path without trimming
                            // its leading backslashes.
                            conditionResult = (fileSystemInformation as IDirectoryInformation).FullPath.EndsWith(Path, StringComparison.InvariantCultureIgnoreCase);
                            break;
                        // Since Path keeps its backslash, "\Media" is a suffix of "C:\Media" but
                        // not of "C:\MyMedia", so only the first yields false here.
                        case FilterRuleComparisonType.DoesFolderNotEnd:
                            conditionResult = !(fileSystemInformation as IDirectoryInformation).FullPath.EndsWith(Path, StringComparison.InvariantCultureIgnoreCase);
                            break;
                        // The untrimmed Path is searched in the full folder path, root included,
                        // so "\Media" requires the backslash to be present before the name.
                        case FilterRuleComparisonType.DoesFolderContain:
                            conditionResult = (fileSystemInformation as IDirectoryInformation).FullPath.IndexOf(Path, StringComparison.InvariantCultureIgnoreCase) >= 0;
                            break;
                        case FilterRuleComparisonType.DoesFolderNotContain:
                            conditionResult = (fileSystemInformation as IDirectoryInformation).FullPath.IndexOf(Path, StringComparison.InvariantCultureIgnoreCase) < 0;
                            break;
                    }
                }

                // LinkedFilterRule?.Operator is null when there is no linked rule, alongside a
                // null linked verdict.
                return Passes(conditionResult, passesLinkedFilterRule, LinkedFilterRule?.Operator);
            }
            catch (Exception)
            {
                // Any exception, for example when Path is null, counts as failing.
                return false;
            }
        }

        public IFilterRule DeepCopy()
        {
            // MemberwiseClone copies every field but shares references, so Path and the linked
            // chain are replaced below.
            var newObj = (FilterRulePath)MemberwiseClone();
            newObj.Path = StringHelper.SafeStringCopy(Path);
            // Copies the whole linked chain recursively through each rule's DeepCopy; a missing
            // link stays null.
            newObj.LinkedFilterRule = LinkedFilterRule?.DeepCopy();

            return newObj;
        }

        #endregion
    }
}
