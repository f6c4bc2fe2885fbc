/*
 * Static extension helpers that turn a copy workflow's label, rename and folder patterns into
 * concrete strings and keep its source review fields in step with those patterns. A pattern is
 * first normalised by CleanupPattern. Source review values are substituted next, then the fixed
 * variables (source name, counter, date and time, content date) in ReplaceFixedVariablesInValue.
 * Last, forbidden characters are replaced and sanitize characters are stripped.
 * AddVariablesToSourceReview derives review fields from the tokens found in the patterns, and
 * ReplaceVariables resolves fields that refer to each other. A custom label can be parsed back
 * through a regex built from the label pattern, so that its counter and date parts override the
 * computed values; presets are mapped to and from workflows with '/' as the stored separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Localization;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Review;
using IBusinessLogic.Entities.Preset;
using Resources.Types;
using IBusinessLogic;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using OffShootSettings;

namespace IBusinessLogic.Entities.WorkFlow;

/// <summary>
/// Helper to handle WorkFlow and WorkFlowCopy.
/// </summary>
public static class WorkFlowHelper
{
    /// <summary>
    /// Indicates if user input for <seealso cref="WorkFlowCopy"/> is required before it can be used to create a process. This is the case when a to be created label requires input the the user.
    /// </summary>
    public static bool RequiresInput(this WorkFlowCopy workFlow)
    {
        // Input is needed only when a source review exists; then it is forced either by AlwaysShow
        // or by ReviewHelper finding a field that needs a value. A null SourceReview, which
        // AddVariablesToSourceReview leaves when no pattern yields a field, means no input is
        // asked for.
        return workFlow.SourceReview != null
               && (workFlow.SourceReview.AlwaysShow || ReviewHelper.RequireInput(workFlow.SourceReview.Fields));
    }

    /// <summary>
    /// Adds variables used in <paramref name="workFlow"/> to SourceReview, if not already added.
    /// </summary>
    public static void AddVariablesToSourceReview(this WorkFlowCopy workFlow)
    {
        // The whole build runs only when no SourceReview exists yet, for example one taken from a
        // preset or an earlier call. Otherwise nothing is added, so fields for later pattern
        // changes appear only after SourceReview is set back to null.
        if(workFlow.SourceReview == null)
        {
            if(workFlow.LabelPatternIsUsed)
            {
                // The first pattern that yields a field creates SourceReview, and later calls
                // reuse it. Tokens whose field already exists are skipped, so a token used in
                // several patterns gives a single field.
                AddReviewFieldsforPattern(workFlow, workFlow.LabelPattern);
            }

            if(!string.IsNullOrEmpty(workFlow.RenamePattern))
            {
                AddReviewFieldsforPattern(workFlow, workFlow.RenamePattern);
            }

            if(!string.IsNullOrEmpty(workFlow.FolderFormat))
            {
                AddReviewFieldsforPattern(workFlow, workFlow.FolderFormat);
            }
            else
            {
                // An empty folder format is treated as the source-name folder (see
                // WithDefaultPatterns), so the source-name field is requested as if that variable
                // were the folder pattern.
                AddReviewFieldsforPattern(workFlow, SettingProvider.Instance.VAR_SOURCENAME);
            }

            // only remove source name from review collection if it was added.
            if(workFlow.SourceReview != null &&
               workFlow.SourceReview.Fields.Any(field => field.Variable.Equals(SettingProvider.Instance.VAR_SOURCENAME)) &&
               workFlow.LabelPatternIsUsed && !workFlow.SourceNameUsedInLabelPattern())
            {
                // When a label pattern is used, the computed label is passed in place of the
                // source name when patterns are resolved. A separate source-name field is then
                // kept only if the label pattern itself contains the source name; otherwise every
                // field with that variable is removed.
                workFlow.SourceReview.Fields.RemoveAll(field =>
                        field.Variable.Equals(SettingProvider.Instance.VAR_SOURCENAME));
            }
            // Sorting uses the field type's own ordering. The null check covers the case where no
            // pattern produced any field and AddReviewFieldsforPattern reset SourceReview to null.
            workFlow.SourceReview?.Fields.Sort();
        }
    }

    /// <summary>
    /// Indicates if Source Name is used in the Label Pattern
    /// </summary>
    public static bool SourceNameUsedInLabelPattern(this WorkFlowCopy workFlow)
    {
        // Contains is ordinal and case-sensitive, so only the canonical spelling that
        // CleanupPattern produces is found.
        return workFlow.LabelPatternIsUsed && workFlow.LabelPattern.Contains(SettingProvider.Instance.VAR_SOURCENAME);
    }

    /// <summary>
    /// Indicates if Source Name is used in the Rename- or sort into foldes pattern.
    /// </summary>
    public static bool SourceNameUsedInRenameOrFolderPattern(this WorkFlowCopy workFlow)
    {
        // Because && binds tighter than ||, this is true when the rename pattern contains the
        // source name, when the folder format is empty (which falls back to the source-name
        // folder), or when the folder format contains it. A null folder format does not reach
        // Contains, because IsNullOrEmpty short-circuits first.
        return !string.IsNullOrEmpty(workFlow.RenamePattern) && workFlow.RenamePattern.Contains(SettingProvider.Instance.VAR_SOURCENAME)
               || string.IsNullOrEmpty(workFlow.FolderFormat) || workFlow.FolderFormat.Contains(SettingProvider.Instance.VAR_SOURCENAME);
    }

    /// <summary>
    /// Add review fields (if not already added) for variables used in pattern.
    /// </summary>
    private static void AddReviewFieldsforPattern(WorkFlowCopy workFlow, string pattern)
    {
        // Normalising first makes deprecated and oddly cased tokens match the canonical variables
        // compared below.
        pattern = CleanupPattern(pattern);
        // Matches one brace-delimited token without nested braces; each match is one candidate
        // variable in the pattern.
        var currentVariableRegex = new Regex(@"{[^{}]+}");

        // Records whether this call created the collection, so that an empty collection it created
        // can be dropped at the end without discarding one that already held fields.
        var createdSourceReview = false;
        if(workFlow.SourceReview == null)
        {
            createdSourceReview = true;
        }

        workFlow.SourceReview ??= new ReviewCollection();

        // Tokens are handled in the order they appear, and that order decides the field order
        // until the caller sorts the collection.
        foreach(Match match in currentVariableRegex.Matches(pattern))
        {
            var header = match.Value.TrimStart('{').TrimEnd('}');
            // A token gets a field only when no field has exactly the same Variable (ordinal
            // comparison) and the token contains none of the listed file, file-date and
            // content-date variables. Those are filled per file rather than asked from the user.
            // The file counter is compared without its closing brace, so its width variants are
            // excluded too.
            if(!workFlow.SourceReview.Fields.Exists(field => field.Variable.Equals(match.Value)) &&
               !match.Value.ContainsAny(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}'), SettingProvider.Instance.VAR_FILENAME, SettingProvider.Instance.DEPRECATED_FILE_NAME, SettingProvider.Instance.VAR_FILE_EXTENSION, SettingProvider.Instance.VAR_FILE_YEAR4,
                   SettingProvider.Instance.VAR_FILE_YEAR2, SettingProvider.Instance.VAR_FILE_MONTH,
                   SettingProvider.Instance.VAR_FILE_DAY, SettingProvider.Instance.VAR_FILE_HOUR,
                   SettingProvider.Instance.VAR_FILE_MINUTE, SettingProvider.Instance.VAR_FILE_SECOND, SettingProvider.Instance.VAR_CONTENT_YEAR4,
                   SettingProvider.Instance.VAR_CONTENT_YEAR2, SettingProvider.Instance.VAR_CONTENT_MONTH,
                   SettingProvider.Instance.VAR_CONTENT_DAY, SettingProvider.Instance.VAR_CONTENT_HOUR,
                   SettingProvider.Instance.VAR_CONTENT_MINUTE, SettingProvider.Instance.VAR_CONTENT_SECOND))
            {
                // The source name becomes an editable text field whose default is the token
                // itself, kept globally across workflows; ReplaceFixedVariables later turns that
                // default into the real source name.
                if(match.Value.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                {
                    var sourceNameField = new ReviewFieldString
                                          {
                                              Variable = match.Value,
                                              DefaultValue = match.Value,
                                              Header = header,
                                              Editable = true,
                                              Persistent = PersistenceType.Global
                                          };
                    workFlow.SourceReview.Fields.Add(sourceNameField);
                }
                else if(match.Value.Equals(SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The source counter starts from the workflow's Incrementer and
                    // auto-increments. It is persisted per preset, and MapToPreset writes values
                    // of Preset-persistent fields back into the preset.
                    var sourceCounterField = new ReviewFieldInteger
                                             {
                                                 Value = workFlow.Incrementer,
                                                 AutoIncrement = true,
                                                 Variable = match.Value,
                                                 DefaultValue = match.Value,
                                                 Header = header,
                                                 Editable = true,
                                                 Persistent = PersistenceType.Preset
                                             };

                    workFlow.SourceReview.Fields.Add(sourceCounterField);
                }
                else if(match.Value.Equals(SettingProvider.Instance.VAR_MONTH) || match.Value.In(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.VAR_YEAR4, SettingProvider.Instance.VAR_YEAR2,
                            SettingProvider.Instance.VAR_DAY))
                {
                    // Year, month and day tokens share one date/time field. The first
                    // ReviewFieldDateTime found is reused, so several date tokens in the patterns
                    // produce one field.
                    var reviewField =
                        workFlow.SourceReview.Fields.FirstOrDefault(field => field is ReviewFieldDateTime) as
                            ReviewFieldDateTime;
                    if(reviewField == null)
                    {
                        // A new date field is stored under the fixed variable {Date}, not under
                        // the matched token, and is kept globally.
                        reviewField =
                            new ReviewFieldDateTime
                            {
                                Variable = "{Date}",
                                Editable = true,
                                Persistent = PersistenceType.Global,
                                DateEnabled = true,
                                Header = Localized.ReviewFieldHeaderDate
                            };
                        workFlow.SourceReview.Fields.Add(reviewField);
                    }
                    else
                    {
                        // An existing field, possibly created by a time token, gains the date
                        // part. Its header switches to the combined date-and-time header if time
                        // is already enabled.
                        reviewField.DateEnabled = true;
                        reviewField.Header = reviewField.TimeEnabled ? Localized.ReviewFieldHeaderDateTime : Localized.ReviewFieldHeaderDate;
                    }
                }
                else if(match.Value.Equals(SettingProvider.Instance.VAR_MINUTE) || match.Value.In(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.VAR_HOUR,
                            SettingProvider.Instance.VAR_SECOND))
                {
                    // Hour, minute and second tokens use the same shared date/time field as the
                    // date tokens.
                    var reviewField =
                        workFlow.SourceReview.Fields.FirstOrDefault(field => field is ReviewFieldDateTime) as
                            ReviewFieldDateTime;
                    if(reviewField == null)
                    {
                        // A new time-only field, unlike the date case, keeps the matched token as
                        // its Variable and is persisted only for today.
                        reviewField = new ReviewFieldDateTime
                                      {
                                          Variable = match.Value,
                                          Editable = true,
                                          Persistent = PersistenceType.Today,
                                          TimeEnabled = true,
                                          Header = Localized.ReviewFieldHeaderTime
                                      };
                        workFlow.SourceReview.Fields.Add(reviewField);
                    }
                    else
                    {
                        reviewField.TimeEnabled = true;
                        reviewField.Header = reviewField.DateEnabled ? Localized.ReviewFieldHeaderDateTime : Localized.ReviewFieldHeaderTime;
                    }
                }
                else
                {
                    // Any other token becomes a free-text field with no default, persisted for
                    // today, headed by the token name without braces.
                    var reviewField = new ReviewFieldString
                                      {
                                          Variable = match.Value,
                                          Header = header,
                                          Editable = true,
                                          Persistent = PersistenceType.Today
                                      };
                    workFlow.SourceReview.Fields.Add(reviewField);
                }
            }
        }

        // If this call created the collection but no token qualified, SourceReview goes back to
        // null, so RequiresInput and later calls still see no review.
        if(createdSourceReview && workFlow.SourceReview.Fields.Count == 0)
        {
            workFlow.SourceReview = null;
        }
    }

    /// <summary>
    /// Update all variables that are on the ReviewCollection
    /// </summary>
    public static void UpdateWithContentDate(this WorkFlowCopy workFlow, DateTime contentDate)
    {
        // Only content-date tokens are resolved here. Date, source name and counter are passed as
        // null, so their tokens stay for later replacement and date/time fields are left
        // untouched.
        if(workFlow.SourceReview != null)
        {
            workFlow.SourceReview.Fields.ForEach(
                f =>
                {
                    f.ReplaceFixedVariables(null, null, null, contentDate);
                });
        }

        // After this the three patterns hold concrete content-date values instead of tokens, so
        // the change is permanent for this workflow copy.
        workFlow.LabelPattern = workFlow.LabelPattern.ReplaceFixedVariablesInValue(null, null, null, null, contentDate: contentDate);
        workFlow.RenamePattern = workFlow.RenamePattern.ReplaceFixedVariablesInValue(null, null, null, null, contentDate: contentDate);
        workFlow.FolderFormat = workFlow.FolderFormat.ReplaceFixedVariablesInValue(null, null, null, null, contentDate: contentDate);
    }

    public static string[] GetVariablesFromPattern(this string pattern)
    {
        // Same single-token regex as in AddReviewFieldsforPattern; every token except the source
        // name is returned, in order of appearance, with duplicates kept.
        var regex = new Regex(@"{[^{}]+}");
        // Do not take the source name to the search buffer
        return regex.Matches(pattern).Cast<Match>().Select(match => match.Value).Where(match => !match.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase)).ToArray();
    }

    /// <summary>
    /// Replace fixed variables in workflowsource review values
    /// </summary>
    public static void ReplaceFixedVariables(this IReviewField field, CustomDateTime dateTime, string sourceName,
        string sourceCounter, DateTime? contentDate = null)
    {
        //update variables not referring to other source review variables
        if(field is ReviewFieldString sf)
        {
            // An empty value is rebuilt from DefaultValue; otherwise only the fixed tokens inside
            // the current value are resolved. A default that is the source-name token thus becomes
            // the actual source name the first time.
            if(string.IsNullOrEmpty(sf.Value))
            {
                sf.Value = sf.DefaultValue.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
            else
            {
                sf.Value = sf.Value.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
        }

        // Integer field values are held as strings, so they are resolved like text; a default that
        // is the counter token receives the current counter string.
        if(field is ReviewFieldInteger integerField)
        {
            if(string.IsNullOrEmpty(integerField.Value))
            {
                integerField.Value = integerField.DefaultValue.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
            else
            {
                integerField.Value = integerField.Value.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
        }
        else if(field is ReviewFieldSelection sf1)
        {
            // A chosen option key replaces the stored value with that option's text before tokens
            // in it are resolved.
            if(sf1.SelectedKey != null)
            {
                sf1.Value = sf1.Options[sf1.SelectedKey];
            }

            if(string.IsNullOrEmpty(sf1.Value))
            {
                sf1.Value = sf1.DefaultValue.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
            else
            {
                sf1.Value = sf1.Value.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
        }
        else if(field is ReviewFieldDateTime dtField)
        {
            // Date/time fields change only when a date is supplied; with null, as in
            // UpdateWithContentDate, they keep their value.
            if(dateTime != null)
            {
                // A field with no value yet takes the whole supplied date and time.
                if(!dtField.Value.HasValue)
                {
                    dtField.Value = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute,
                        dateTime.Second, dateTime.Millisecond);
                }
                else
                {
                    // Otherwise the enabled parts are kept and the disabled parts come from
                    // dateTime. A date-only field keeps its year, month and day but takes hour to
                    // millisecond from dateTime; a time-only field does the reverse. With neither
                    // enabled, the value becomes dateTime entirely.
                    int year;
                    if(!dtField.DateEnabled)
                    {
                        year = dateTime.Year;
                    }
                    else
                    {
                        year = dtField.Value.Value.Year;
                    }

                    int month;
                    if(!dtField.DateEnabled)
                    {
                        month = dateTime.Month;
                    }
                    else
                    {
                        month = dtField.Value.Value.Month;
                    }

                    int day;
                    if(!dtField.DateEnabled)
                    {
                        day = dateTime.Day;
                    }
                    else
                    {
                        day = dtField.Value.Value.Day;
                    }

                    int hour;
                    if(!dtField.TimeEnabled)
                    {
                        hour = dateTime.Hour;
                    }
                    else
                    {
                        hour = dtField.Value.Value.Hour;
                    }

                    int minute;
                    if(!dtField.TimeEnabled)
                    {
                        minute = dateTime.Minute;
                    }
                    else
                    {
                        minute = dtField.Value.Value.Minute;
                    }

                    int second;
                    if(!dtField.TimeEnabled)
                    {
                        second = dateTime.Second;
                    }
                    else
                    {
                        second = dtField.Value.Value.Second;
                    }

                    int millisecond;
                    if(!dtField.TimeEnabled)
                    {
                        millisecond = dateTime.Millisecond;
                    }
                    else
                    {
                        millisecond = dtField.Value.Value.Millisecond;
                    }

                    // Example: a date-only field holding day D at 00:00:00, with dateTime at
                    // 14:05:09, becomes day D at 14:05:09.
                    dtField.Value = new DateTime(year, month, day,
                        hour, minute, second, millisecond);
                }
            }
        }
        else if(field is ReviewFieldHidden sf2)
        {
            // Hidden fields follow the same rule as text fields: empty means rebuild from the
            // default.
            if(string.IsNullOrEmpty(sf2.Value))
            {
                sf2.Value = sf2.DefaultValue.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
            else
            {
                sf2.Value = sf2.Value.CleanupPattern().ReplaceFixedVariablesInValue(dateTime
                    , sourceName
                    , sourceCounter, null, contentDate: contentDate);
            }
        }
    }

    /// <summary>
    /// Replace contatenation of CustomDateTime, sourcetName, SourceCounter and custom variables with a  value.
    /// Whole words are Replaced case insenstive
    /// </summary>
    public static string ReplaceFixedVariablesInValue(this string value, CustomDateTime dateTime, string sourceName,
        string sourceCounter, Dictionary<string, string> customVariables, int sourceCounterOffset = 0, DateTime? contentDate = null)
    {
        // Null and empty input come back unchanged.
        if(!string.IsNullOrEmpty(value))
        {
            // A missing dictionary becomes an empty one, so every lookup below falls back to the
            // computed value.
            customVariables ??= new Dictionary<string, string>();

            string replacebleValue;

            // The offset shifts the counter but keeps its width. "007" with offset 2 gives 9,
            // which format D3 turns into "009". An overflow leaves the counter as it was.
            if(sourceCounterOffset > 0 && !string.IsNullOrEmpty(sourceCounter))
            {
                try
                {
                    sourceCounter =
                        (Convert.ToInt32(sourceCounter) + sourceCounterOffset).ToString("D" + sourceCounter.Length);
                }
                catch(OverflowException)
                {
                }
            }

            // A null source name leaves source-name tokens in place, while an empty one removes
            // them. This String.Replace is ordinal and case-sensitive, which is why callers
            // normalise patterns with CleanupPattern first.
            if(sourceName != null)
            {
                // Source Name
                value = value.Replace(SettingProvider.Instance.VAR_SOURCENAME,
                    sourceName.Trim());
                value = value.Replace(SettingProvider.Instance.DEPRECATED_SOURCENAME, sourceName.Trim());
            }

            // A counter extracted from a custom label takes precedence over the running counter
            // for the canonical token. The deprecated spellings always get the running counter.
            if(!string.IsNullOrEmpty(sourceCounter))
            {
                // Source Counter
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_SOURCECOUNTER, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_SOURCECOUNTER, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_SOURCECOUNTER, sourceCounter.Trim());

                // Backwards compatibility
                value = value.Replace(SettingProvider.Instance.DEPRECATED_SOURCECOUNTER1,
                    sourceCounter.Trim());
                value = value.Replace(SettingProvider.Instance.DEPRECATED_SOURCECOUNTER2,
                    sourceCounter.Trim());
            }

            // Each date and time token takes a value extracted from a custom label when there is
            // one, otherwise the matching part of dateTime. The deprecated spellings always use
            // dateTime.
            if(dateTime != null)
            {
                //datetime
                //values
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_DATE, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_DATE, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_DATE, dateTime.ToString(null));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_YEAR4, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_YEAR4, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_YEAR4, dateTime.ToString(@"yyyy"));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_YEAR2, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_YEAR2, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_YEAR2, dateTime.ToString(@"yy"));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_MONTH, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_MONTH, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_MONTH, dateTime.ToString(@"MM"));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_DAY, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_DAY, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_DAY, dateTime.ToString("dd"));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_HOUR, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_HOUR, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_HOUR, dateTime.ToString(@"HH"));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_MINUTE, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_MINUTE, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_MINUTE, dateTime.ToString(@"mm"));
                value = customVariables.TryGetValue(SettingProvider.Instance.VAR_SECOND, out replacebleValue)
                            ? value.Replace(SettingProvider.Instance.VAR_SECOND, replacebleValue.Trim())
                            : value.Replace(SettingProvider.Instance.VAR_SECOND, dateTime.ToString(@"ss"));

                //Backwards compatibility
                value = value.Replace(SettingProvider.Instance.DEPRECATED_YEAR1, dateTime.ToString(@"yyyy"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_YEAR4, dateTime.ToString(@"yyyy"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_YEAR2, dateTime.ToString(@"yy"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_MONTH1, dateTime.ToString(@"MM"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_MONTH2, dateTime.ToString(@"MM"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_DAY1, dateTime.ToString("dd"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_DAY2, dateTime.ToString("dd"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_HOUR1, dateTime.ToString(@"HH"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_HOUR2, dateTime.ToString(@"HH"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_MINUTE1, dateTime.ToString(@"mm"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_MINUTE2, dateTime.ToString(@"mm"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_SECOND1, dateTime.ToString(@"ss"));
                value = value.Replace(SettingProvider.Instance.DEPRECATED_SECOND2, dateTime.ToString(@"ss"));
            }

            // Content-date tokens are formatted from the local-time form of the content date.
            // Without a content date they stay in the text.
            if(contentDate.HasValue)
            {
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_YEAR4, contentDate.Value.ToLocalTime().ToString(@"yyyy"));
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_YEAR2, contentDate.Value.ToLocalTime().ToString(@"yy"));
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_MONTH, contentDate.Value.ToLocalTime().ToString(@"MM"));
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_DAY, contentDate.Value.ToLocalTime().ToString("dd"));
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_HOUR, contentDate.Value.ToLocalTime().ToString(@"HH"));
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_MINUTE, contentDate.Value.ToLocalTime().ToString(@"mm"));
                value = value.Replace(SettingProvider.Instance.VAR_CONTENT_SECOND, contentDate.Value.ToLocalTime().ToString(@"ss"));
            }
        }

        return value;
    }

    /// <summary>
    /// Replace variables with the value of the review field in which a variable is present
    /// </summary>
    public static void ReplaceVariables(this List<IReviewField> fields, CustomDateTime dateTime,
        string sourceName, string sourceCounter, List<IReviewField> otherFields = null)
    {
        // First every field resolves its fixed tokens, so values that refer to other fields
        // already hold concrete dates, names and counters before the cross-field passes.
        fields.ForEach(f => f.ReplaceFixedVariables(dateTime, sourceName, sourceCounter));

        // Passes repeat until one pass replaces nothing. A chain where A refers to B and B refers
        // to C may put B's unresolved text into A in one pass; a later pass then resolves it.
        var replacedFluidVariable = true;
        while(replacedFluidVariable)
        {
            replacedFluidVariable = false;

            foreach(var field in fields.Where(rf => rf is ReviewFieldString || rf is ReviewFieldSelection || rf is ReviewFieldHidden))
            {
                replacedFluidVariable = ReplaceVariablesinField(field, fields, replacedFluidVariable);
            }

            // Tokens may also be taken from a second field list, but only the text-like fields of
            // the first list are rewritten.
            if(otherFields != null)
            {
                foreach(var field in fields.Where(rf => rf is ReviewFieldString || rf is ReviewFieldSelection || rf is ReviewFieldHidden))
                {
                    replacedFluidVariable = ReplaceVariablesinField(field, otherFields, replacedFluidVariable);
                }
            }
        }
    }

    /// <summary>
    /// Carries the pass flag forward: the result is true if an earlier field in this pass or this
    /// field had a replacement. Only text, selection and hidden values are rewritten.
    /// </summary>
    private static bool ReplaceVariablesinField(IReviewField field, List<IReviewField> fields, bool replacedFluidVariable)
    {
        var replacedVariable = false;
        if(field is ReviewFieldString sf)
        {
            sf.Value = sf.Value.ReplaceVariablesInValue(fields, out replacedVariable);
        }
        else if(field is ReviewFieldSelection sf1)
        {
            sf1.Value = sf1.Value.ReplaceVariablesInValue(fields, out replacedVariable);
        }
        else if(field is ReviewFieldHidden hf)
        {
            hf.Value = hf.Value.ReplaceVariablesInValue(fields, out replacedVariable);
        }

        return replacedFluidVariable || replacedVariable;
    }

    private static string ReplaceVariablesInValue(this string value, List<IReviewField> fields, out bool replacedVariable)
    {
        replacedVariable = false;

        if(!string.IsNullOrEmpty(value))
        {
            var currentVariableRegex = new Regex(@"{[^{}]+}");

            foreach(Match match in currentVariableRegex.Matches(value))
            {
                // The lookup ignores case, and the first field with a matching Variable wins.
                var relatedReviewField = fields.FirstOrDefault(rf => rf.Variable.Equals(match.Value, StringComparison.InvariantCultureIgnoreCase));
                // A field whose value still equals its own token is skipped, so a token that
                // resolves to itself does not count as a replacement and cannot keep the outer
                // loop going.
                if(relatedReviewField != null &&
                   !match.Value.Equals(relatedReviewField.ValueToString(null), StringComparison.InvariantCultureIgnoreCase))
                {
                    // The case-insensitive Replace overload receives the flag by reference; that
                    // flag feeds the loop in ReplaceVariables.
                    value = value.Replace(match.Value, relatedReviewField.ValueToString(null), StringComparison.InvariantCultureIgnoreCase, ref replacedVariable);
                }
            }
        }

        return value;
    }

    /// <summary>
    /// Increments field values that are auto incrementable, by step
    /// </summary>
    public static void IncrementSourceReviewCounters(this WorkFlowCopy workFlow, int step = 1)
    {
        // Without a source review there is no counter to advance, and Incrementer stays as it is.
        if(workFlow.SourceReview != null)
        {
            // ToList takes a snapshot before incrementing every auto-increment integer field by
            // step.
            workFlow.SourceReview
                .Fields.Where(srf => srf is ReviewFieldInteger && (srf as ReviewFieldInteger).AutoIncrement)
                .ToList()
                .ForEach(field => (field as ReviewFieldInteger).Increment(step));

            // Incrementer then mirrors the source-counter field, so patterns that use Incrementer
            // directly see the same number. The lookup is ordinal.
            var field = workFlow.SourceReview.Fields.FirstOrDefault(field => field.Variable == SettingProvider.Instance.VAR_SOURCECOUNTER);
            if(field != null)
            {
                workFlow.Incrementer = field.ValueToString(null);
            }
        }
    }

    /// <summary>
    /// Returns a <code>{folderformat}\{label}</code> based on the variables defined in a <paramref name="workFlow"/>
    /// </summary>
    /// <param name="workFlow"></param>
    /// <param name="label"></param>
    /// <param name="sourceName"></param>
    /// <param name="dateTime"></param>
    /// <param name="includeSortIntoFoldersVariables">If true, variables that are used to sort into folders should be included in the return value.</param>
    /// <returns></returns>
    public static string GetFolderFormat(this WorkFlowCopy workFlow, string label, string sourceName,
        CustomDateTime dateTime, bool includeSortIntoFoldersVariables)
    {
        // Normalising turns stored '/' into the platform separator, which the segment split below
        // depends on.
        var folderFormat = CleanupPattern(workFlow.FolderFormat);

        // Without sort-into-folders variables the pattern ends before the first path segment that
        // holds a file-date or extension variable; GetSortIntoFoldersFormat returns the part from
        // there on.
        if(!includeSortIntoFoldersVariables)
        {
            folderFormat = folderFormat.UntilSortIntoFoldersVariables();
        }


        // first add source review variables
        folderFormat = folderFormat.ReplaceSourceReviewVariables(workFlow.SourceReview, 0);

        // The running counter; ReplaceFixedVariablesInValue prefers a counter extracted from the
        // label when one was found.
        var indexer = workFlow.Incrementer;

        // parse label (could be standalone {HH} )
        var isLabelVariablesMatch = ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out var variables);

        // The label is passed as the source name, so source-name tokens become the computed label.
        // Tokens are replaced first, then forbidden folder characters, doubled separators and
        // sanitize characters are handled, and a leading separator is dropped so the result stays
        // relative.
        return CharacterFormatting.RemoveDoublePathSeparators(folderFormat.ReplaceFixedVariablesInValue(dateTime, label, indexer,
                variables).ReplaceForbiddenFolderCharacters())
            .SanatizePattern(workFlow.SanatizePatterns).TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Builds a pattern for folders to sort files into, starting with pattern variables.
    /// </summary>
    public static string GetSortIntoFoldersFormat(this WorkFlowCopy workFlow, string label, string sourceName, CustomDateTime dateTime)
    {
        // Cut
        var folderFormat = CleanupPattern(workFlow.FolderFormat).FromSortIntoFoldersVariables();

        // Add source review
        folderFormat = folderFormat.ReplaceSourceReviewVariables(workFlow.SourceReview);
        
        //Extract variables from label
        ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out var variables);

        // Same chain as GetFolderFormat, but only the segments from the first sort-into-folders
        // variable on are used, and a leading separator is not trimmed.
        return CharacterFormatting.RemoveDoublePathSeparators(folderFormat.ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer,
                variables).ReplaceForbiddenFolderCharacters()).SanatizePattern(workFlow.SanatizePatterns);
    }

    /// <summary>
    /// Get the file name for the destination file based on the workflow
    /// sanitizes the fileformat from the workflow
    /// replaces source review variables
    /// Replaces fixed variables
    /// </summary>
    public static string GetRenamePattern(this WorkFlowCopy workFlow, string label, string sourceName, CustomDateTime dateTime, string fileName = null)
    {
        // Source review values go in before the fixed tokens, so a review value that itself holds
        // fixed tokens is resolved in the next step.
        var fileFormat = CleanupPattern(workFlow.RenamePattern);

        fileFormat = fileFormat.ReplaceSourceReviewVariables(workFlow.SourceReview);

        // variables from the label are send to the custom variables funciton
        ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out var variables);

        // The label is again passed as the source name; the file-name token is still present at
        // this point.
        fileFormat = fileFormat.ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer, variables);

        fileFormat = fileFormat.ReplaceForbiddenFileCharacters().SanatizePattern(workFlow.SanatizePatterns);

        // With a file name, its base name replaces the file-name token and the original extension
        // is appended. A pattern holding only the file-name token turns "clip.mov" back into
        // "clip.mov". An empty pattern stays empty and gets no extension.
        if(!string.IsNullOrEmpty(fileFormat) && !string.IsNullOrEmpty(fileName))
        {
            fileFormat = fileFormat.Replace(SettingProvider.Instance.VAR_FILENAME, Path.GetFileNameWithoutExtension(fileName)) +
                         Path.GetExtension(fileName);
        }

        return fileFormat;
    }

    public static string GetLabelPattern(this WorkFlowCopy workFlow, CustomDateTime dateTime,
        string sourceName, int incrementerOffset)
    {
        // The label itself is built here, so no custom-label variables exist and the real source
        // name is passed.
        var labelFormat = CleanupPattern(workFlow.LabelPattern);

        // The offset advances auto-increment review counters here and the Incrementer in the next
        // step. A label for a later item can thus be computed without changing stored counters.
        labelFormat = labelFormat.ReplaceSourceReviewVariables(workFlow.SourceReview, incrementerOffset);

        var format = labelFormat.ReplaceFixedVariablesInValue(dateTime, sourceName, workFlow.Incrementer, null, incrementerOffset);

        return format.SanatizePattern(workFlow.SanatizePatterns);
    }

    /// <summary>
    /// Resolves any caller-supplied pattern with the same steps as GetRenamePattern, minus the
    /// file-name step, plus the content date.
    /// </summary>
    public static string ReplaceVariables(this string pattern, WorkFlowCopy workFlow, string label,
        string sourceName, CustomDateTime dateTime, DateTime? contentDate)
    {
        pattern = CleanupPattern(pattern);

        pattern = pattern.ReplaceSourceReviewVariables(workFlow.SourceReview);

        // variables from the label are send to the custom variables funciton
        ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out var variables);

        pattern = pattern.ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer, variables, contentDate: contentDate);
        return pattern.SanatizePattern(workFlow.SanatizePatterns);
    }

    private static string ReplaceSourceReviewVariables(this string pattern, ReviewCollection sourceReview, int incrementerOffset = 0)
    {
        // Fields are applied in collection order. The source-name field is skipped because
        // ReplaceFixedVariablesInValue replaces its token with the label or the source name.
        if(sourceReview != null)
        {
            foreach(var field in sourceReview.Fields.Where(f => !f.Variable.Equals(SettingProvider.Instance.VAR_SOURCENAME)))
            {
                //cut out some datetime values
                if(field is ReviewFieldDateTime && ((ReviewFieldDateTime)field).Value != null)
                {
                    // A date/time field with a value fills every date and time token, each
                    // formatted by the field using the token as its format key, whatever Variable
                    // the field has. A null result removes the token, because Replace treats a
                    // null replacement as empty.
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_YEAR4, field.ValueToString(SettingProvider.Instance.VAR_YEAR4)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_YEAR2, field.ValueToString(SettingProvider.Instance.VAR_YEAR2)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_MONTH, field.ValueToString(SettingProvider.Instance.VAR_MONTH)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_DAY, field.ValueToString(SettingProvider.Instance.VAR_DAY)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_HOUR, field.ValueToString(SettingProvider.Instance.VAR_HOUR)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_MINUTE, field.ValueToString(SettingProvider.Instance.VAR_MINUTE)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_SECOND, field.ValueToString(SettingProvider.Instance.VAR_SECOND)?.Trim());
                    pattern = pattern.Replace(SettingProvider.Instance.VAR_DATE, field.ValueToString(SettingProvider.Instance.VAR_DATE)?.Trim());
                }
                else if(incrementerOffset > 0
                        && field is ReviewFieldInteger rfi && rfi.AutoIncrement)
                {
                    // Take the value from the ReviewCollection. The value of the ReviewCollection will contain the incremented value. It should not be overwritten
                    var valueString = field.ValueToString(null)?.Trim();
                    // Auto-increment counters get the offset but keep their width, so "009" plus 2
                    // gives "011". On overflow the field's default value is used instead.
                    if(!string.IsNullOrEmpty(valueString))
                    {
                        try
                        {
                            valueString = (Convert.ToInt32(valueString) + incrementerOffset).ToString("D" + valueString.Length);
                        }
                        catch(OverflowException)
                        {
                            valueString = rfi.DefaultValue;
                        }
                    }

                    pattern = pattern.Replace(field.Variable, valueString);
                }
                else
                {
                    // Every other field replaces its own Variable with its trimmed value, and a
                    // null value removes the token. Replace is ordinal, so the Variable must match
                    // the token's casing.
                    pattern = pattern.Replace(field.Variable, field.ValueToString(null)?.Trim());
                }
            }
        }

        return pattern;
    }

    public static string CleanupPattern(this string pattern)
    {
        // Null passes through. Each step rewrites tokens to one canonical spelling, either
        // case-insensitively or from a deprecated name, so later ordinal Replace and Contains
        // calls find them.
        if(pattern != null)
        {
            //replace multiple occurences of characters
            for(var i = 1; i < 7; i++)
            {
                // Normalises the casing of file-counter tokens that carry a width digit from 1 to
                // 6.
                pattern = pattern.Replace($"{SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}')} {i}d}}",
                    $"{SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}')} {i}d}}", StringComparison.InvariantCultureIgnoreCase);
            }

            pattern = pattern.Replace(SettingProvider.Instance.VAR_SOURCENAME, SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase);
            // Backwards compatibility
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_SOURCENAME, SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_SOURCECOUNTER, SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase);
            // Backwards compatibility
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_SOURCECOUNTER1, SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_SOURCECOUNTER2, SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILENAME, SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_FILE_NAME, SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILECOUNTER, SettingProvider.Instance.VAR_FILECOUNTER, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_YEAR4, SettingProvider.Instance.VAR_YEAR4, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_YEAR2, SettingProvider.Instance.VAR_YEAR2, StringComparison.InvariantCultureIgnoreCase);
            //backwards compatiblity
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_YEAR1, SettingProvider.Instance.VAR_YEAR4, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_YEAR4, SettingProvider.Instance.VAR_YEAR4, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_YEAR2, SettingProvider.Instance.VAR_YEAR2, StringComparison.InvariantCultureIgnoreCase);

            // These two fixes and the month and minute lines below compare case-sensitively,
            // unlike the rest, so upper- and lower-case spellings stay distinct. Only the two
            // mixed spellings are rewritten here.
            pattern = pattern.Replace(@"Mm}", @"MM}", StringComparison.InvariantCulture); // Backwards compatibility
            pattern = pattern.Replace(@"mM}", @"mm}", StringComparison.InvariantCulture); // Backwards compatibility
            // Backwards compatibility
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_MONTH1, SettingProvider.Instance.VAR_MONTH, StringComparison.InvariantCulture);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_MONTH2, SettingProvider.Instance.VAR_MONTH, StringComparison.InvariantCulture);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_DAY, SettingProvider.Instance.VAR_DAY, StringComparison.InvariantCultureIgnoreCase);
            // Backwards compatibility
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_DAY1, SettingProvider.Instance.VAR_DAY, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_DAY2, SettingProvider.Instance.VAR_DAY, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_HOUR, SettingProvider.Instance.VAR_HOUR, StringComparison.InvariantCultureIgnoreCase);
            // Backwards compatibility
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_HOUR1, SettingProvider.Instance.VAR_HOUR, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_HOUR2, SettingProvider.Instance.VAR_HOUR, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_MINUTE1, SettingProvider.Instance.VAR_MINUTE, StringComparison.InvariantCulture);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_MINUTE2, SettingProvider.Instance.VAR_MINUTE, StringComparison.InvariantCulture);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_SECOND, SettingProvider.Instance.VAR_SECOND, StringComparison.InvariantCultureIgnoreCase);
            // Backwards compatibility
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_SECOND1, SettingProvider.Instance.VAR_SECOND, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.DEPRECATED_SECOND2, SettingProvider.Instance.VAR_SECOND, StringComparison.InvariantCultureIgnoreCase);

            // The file and content tokens listed here are only normalised for casing; they have no
            // deprecated spellings in this method.
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILE_YEAR4, SettingProvider.Instance.VAR_FILE_YEAR4, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILE_YEAR2, SettingProvider.Instance.VAR_FILE_YEAR2, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILE_DAY, SettingProvider.Instance.VAR_FILE_DAY, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILE_HOUR, SettingProvider.Instance.VAR_FILE_HOUR, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILE_SECOND, SettingProvider.Instance.VAR_FILE_SECOND, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_FILE_EXTENSION, SettingProvider.Instance.VAR_FILE_EXTENSION, StringComparison.InvariantCultureIgnoreCase);

            pattern = pattern.Replace(SettingProvider.Instance.VAR_CONTENT_YEAR4, SettingProvider.Instance.VAR_CONTENT_YEAR4, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_CONTENT_YEAR2, SettingProvider.Instance.VAR_CONTENT_YEAR2, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_CONTENT_DAY, SettingProvider.Instance.VAR_CONTENT_DAY, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_CONTENT_HOUR, SettingProvider.Instance.VAR_CONTENT_HOUR, StringComparison.InvariantCultureIgnoreCase);
            pattern = pattern.Replace(SettingProvider.Instance.VAR_CONTENT_SECOND, SettingProvider.Instance.VAR_CONTENT_SECOND, StringComparison.InvariantCultureIgnoreCase);


            // Presets store '/' separators (see MapToPreset). Internally only the path separator is
            // used, without doubles or leading and trailing separators.
            pattern = pattern.Replace(@"/", Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCultureIgnoreCase);

            //remove multiple backslashes
            pattern = pattern.RemoveDoubleCharacters(Path.DirectorySeparatorChar.ToString());
            //remove leading and trailing backslashes
            pattern = pattern.TrimStart(Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
        }

        return pattern;
    }

    /// <summary>
    /// return substring up until a sort into folders related variable
    /// </summary>
    public static string UntilSortIntoFoldersVariables(this string pattern)
    {
        // The split relies on the platform separator, which CleanupPattern
        // produces.
        var variables = pattern.Split(Path.DirectorySeparatorChar);
        // Segments are collected until one holds a listed file-date or extension variable. For
        // segments a, b-with-file-year and c the result is "a". With no such segment the whole
        // pattern comes back without a trailing separator.
        var cumulativeVariable = string.Empty;
        foreach(var variable in variables)
        {
            if(variable.FirstIndexOf(StringComparison.InvariantCultureIgnoreCase,
                   SettingProvider.Instance.VAR_FILE_YEAR4, SettingProvider.Instance.VAR_FILE_YEAR2, SettingProvider.Instance.VAR_FILE_MONTH,
                   SettingProvider.Instance.VAR_FILE_DAY, SettingProvider.Instance.VAR_FILE_HOUR, SettingProvider.Instance.VAR_FILE_MINUTE,
                   SettingProvider.Instance.VAR_FILE_EXTENSION) >= 0)
            {
                break;
            }

            cumulativeVariable += variable + Path.DirectorySeparatorChar;
        }

        return cumulativeVariable.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// return substring from the first sort into folders related variable
    /// </summary>
    public static string FromSortIntoFoldersVariables(this string pattern)
    {
        // Mirror of UntilSortIntoFoldersVariables: the first segment with a listed variable and
        // every later one are kept, so a, b-with-file-year, c gives b-with-file-year and c joined
        // by the separator. With none found, the result is empty.
        var variables = pattern.Split(Path.DirectorySeparatorChar);
        var cumulativeVariable = string.Empty;
        var valueFound = false;
        foreach(var variable in variables)
        {
            if(variable.FirstIndexOf(StringComparison.InvariantCultureIgnoreCase,
                   SettingProvider.Instance.VAR_FILE_YEAR4, SettingProvider.Instance.VAR_FILE_YEAR2, SettingProvider.Instance.VAR_FILE_MONTH,
                   SettingProvider.Instance.VAR_FILE_DAY, SettingProvider.Instance.VAR_FILE_HOUR, SettingProvider.Instance.VAR_FILE_MINUTE,
                   SettingProvider.Instance.VAR_FILE_EXTENSION) >= 0)
            {
                valueFound = true;
            }

            if(valueFound)
            {
                cumulativeVariable += variable + Path.DirectorySeparatorChar;
            }
        }

        return cumulativeVariable.TrimEnd(Path.DirectorySeparatorChar);
    }

    private static string SetCasingForVariable(string pattern, string variable)
    {
        if(pattern.IndexOf(variable, StringComparison.InvariantCultureIgnoreCase) > -1)
        {
            pattern = pattern.Replace(pattern.Substring(pattern.IndexOf(variable, StringComparison.InvariantCultureIgnoreCase), variable.Length),
                variable);
        }

        return pattern;
    }

    /// <summary>
    /// Maps a <see cref="WorkFlowCopy"/> to a <see cref="Preset.Preset"/>.
    /// </summary>
    public static void MapToPreset(this WorkFlowCopy workFlow, Preset.Preset preset, bool onlyReviewVariables)
    {
        // A null preset is ignored.
        if(preset != null)
        {
            //review
            if(workFlow.SourceReview != null && preset.SourceReviewElements != null)
            {
                foreach(var field in workFlow.SourceReview.Fields)
                {
                    // Only elements the preset already lists are updated, matched by exact name;
                    // no element is ever added.
                    var element = preset.SourceReviewElements.FirstOrDefault(
                        srp => srp.Name.Equals(field.Variable));
                    if(element != null)
                    {
                        // A type already set on the element is kept.
                        if(!element.Type.HasValue)
                        {
                            element.Type = field.ToParameterType();
                        }

                        // Source review values go back only for Preset-persistent fields, such as
                        // the source counter. Clip review values are always written.
                        if(field.Persistent == PersistenceType.Preset)
                        {
                            element.Value = field.ValueToString(null);
                        }
                    }
                }
            }

            if(workFlow.ClipReview != null && preset.ClipReviewElements != null)
            {
                foreach(var field in workFlow.ClipReview.Fields)
                {
                    var element = preset.ClipReviewElements.FirstOrDefault(
                        srp => srp.Name.Equals(field.Variable));
                    if(element != null)
                    {
                        if(!element.Type.HasValue)
                        {
                            element.Type = field.ToParameterType();
                        }

                        element.Value = field.ValueToString(null);
                    }
                }
            }

            // With onlyReviewVariables, only the review values above change.
            if(!onlyReviewVariables)
            {
                preset.Name = workFlow.Name;
                preset.Description = workFlow.Description;
                // The filter rules go to one of the two lists depending on the filter type, and
                // the other list becomes null.
                preset.DoNotCopyFiles = workFlow.FileFilterType == FileFilterType.EXCLUDE
                                            ? FilterRuleHelper.ToWildCardsArray(workFlow.FilterRules)
                                            : null;
                preset.CopyOnlyFiles = workFlow.FileFilterType == FileFilterType.INCLUDE
                                           ? FilterRuleHelper.ToWildCardsArray(workFlow.FilterRules)
                                           : null;
                // Default patterns (only the file-name token for renaming, only the source-name
                // token for folders) are stored as empty strings, which WithDefaultPatterns turns
                // back into those defaults. Folder and label separators are stored as '/'.
                preset.RenamePattern = workFlow.RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase)
                                           ? string.Empty
                                           : workFlow.RenamePattern;
                preset.FolderPattern = workFlow.FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase)
                                           ? string.Empty
                                           : workFlow.FolderFormat.Replace('\\', '/');
                preset.LabelPattern = workFlow.LabelPattern.Replace('\\', '/');
                preset.SanatizePatterns = workFlow.SanatizePatterns;
                preset.SourceCounter = workFlow.Incrementer;

                preset.FlattenFolders = workFlow.IgnoreFoldersType == IgnoreFoldersType.FLATTEN;
                preset.IgnoreEmptyFolders = workFlow.IgnoreFoldersType == IgnoreFoldersType.IGNORE_EMPTY;
                preset.IconikSidecarElements = workFlow.IconikParameters;
                preset.IconikSidecarExtensions = workFlow.IconikSidecarExtensions;
                preset.IconikSidecarDestinations = workFlow.IconikSidecarDestinations;
            }
        }
    }

    /// <summary>
    /// Maps a list of <see cref="Preset.Preset"/> to a list of <see cref="IWorkFlow"></see>.
    /// </summary>
    public static List<IWorkFlow> MapToWorkflows(this List<Preset.Preset> presets, bool iconikEnabled)
    {
        var workflows = new List<IWorkFlow>();

        foreach(var preset in presets)
        {
            // Each preset starts from the default copy, so an empty preset pattern leaves an empty
            // workflow pattern.
            var workflow = GetDefaultWorkFlowCopy();

            workflow.Name = preset.Name;
            workflow.Description = preset.Description;
            // CleanupPattern turns the stored '/' separators back into the platform separator and
            // normalises old token spellings.
            workflow.RenamePattern = string.IsNullOrEmpty(preset.RenamePattern) ? workflow.RenamePattern : preset.RenamePattern.CleanupPattern();
            workflow.FolderFormat = string.IsNullOrEmpty(preset.FolderPattern) ? workflow.FolderFormat : preset.FolderPattern.CleanupPattern();
            workflow.LabelPattern = string.IsNullOrEmpty(preset.LabelPattern) ? workflow.LabelPattern : preset.LabelPattern.CleanupPattern();
            workflow.SanatizePatterns = preset.SanatizePatterns;
            workflow.Incrementer = preset.SourceCounter;
            workflow.IgnoreFoldersType = preset.FlattenFolders
                                             ? IgnoreFoldersType.FLATTEN
                                             : preset.IgnoreEmptyFolders
                                                 ? IgnoreFoldersType.IGNORE_EMPTY
                                                 : IgnoreFoldersType.OFF;

            // Iconik parameters
            workflow.IconikParameters = new string[0];
            workflow.IconikSidecarExtensions = new string[0];
            workflow.IconikSidecarDestinations = new string[0];
            // Iconik settings start as empty arrays. They are taken from the preset only when
            // Iconik is enabled and the preset array is non-empty.
            if(iconikEnabled)
            {
                if(preset.IconikSidecarElements != null && preset.IconikSidecarElements.Length > 0)
                {
                    workflow.IconikParameters = preset.IconikSidecarElements;
                }

                if(preset.IconikSidecarExtensions != null && preset.IconikSidecarExtensions.Length > 0)
                {
                    workflow.IconikSidecarExtensions = preset.IconikSidecarExtensions;
                }

                if(preset.IconikSidecarDestinations != null && preset.IconikSidecarDestinations.Length > 0)
                {
                    workflow.IconikSidecarDestinations = preset.IconikSidecarDestinations;
                }
            }

            // Filter
            workflow.FileFilterType = preset.CopyOnlyFiles != null ? FileFilterType.INCLUDE : FileFilterType.EXCLUDE;

            // The filter type is INCLUDE whenever CopyOnlyFiles is non-null, even if empty. Both
            // lists are joined with "; " and parsed, so exclude and include rules can end up in
            // the same array.
            var filterRules = new List<IFilterRule>();

            if(preset.DoNotCopyFiles?.Length > 0)
            {
                var wildcardFilterString = string.Join("; ", preset.DoNotCopyFiles);
                filterRules.AddRange(wildcardFilterString.ToFilterRulesFileNameWildCard(FileFilterType.EXCLUDE)?
                    .ToList());
            }

            if(preset.CopyOnlyFiles?.Length > 0)
            {
                var wildcardFilterString = string.Join("; ", preset.CopyOnlyFiles);
                filterRules.AddRange(wildcardFilterString.ToFilterRulesFileNameWildCard(FileFilterType.INCLUDE)?
                    .ToList());
            }

            workflow.FilterRules = filterRules.ToArray();

            // Review
            if(preset.SourceReviewElements?.Length > 0)
            {
                // A review collection is built only from a non-empty element array; otherwise the
                // default copy leaves it unset.
                workflow.SourceReview = MapReviewParameters(preset.SourceReviewElements);
            }

            if(preset.ClipReviewElements?.Length > 0)
            {
                workflow.ClipReview = MapReviewParameters(preset.ClipReviewElements);
            }

            workflows.Add(workflow);
        }

        return workflows;
    }

    /// <summary>
    /// Element kinds are tested in a fixed order: selection (or any options), integer (or
    /// AutoIncrement flag), boolean (type, or a default of "true"/"false"), date (type, or a
    /// default of {date} in any case), hidden, auto-increment, then plain text. The first test that
    /// matches decides.
    /// </summary>
    private static ReviewCollection MapReviewParameters(ReviewElement[] reviewParameters)
    {
        var reviewCollection = new ReviewCollection();

        foreach(var reviewParameter in reviewParameters)
        {
            IReviewField field;
            // Options with duplicate names keep the value of the first one.
            if(reviewParameter.Type.Equals(ReviewElementType.Selection) || reviewParameter.Options?.Length > 0)
            {
                 field = new ReviewFieldSelection
                        {
                            DefaultValue = reviewParameter.DefaultValue,
                            Value = string.IsNullOrEmpty(reviewParameter.Value) ? reviewParameter.DefaultValue : reviewParameter.Value,
                            // First is for some strange reason put on the Value key in the Preset object and thus mapped into the options field.
                            Options = reviewParameter.Options .GroupBy(option => option.Name)
                                                              .ToDictionary(group => group.Key, group => group.First().Value)
                        };
            }
            else if(reviewParameter.Type.Equals(ReviewElementType.Integer) ||
                    reviewParameter.AutoIncrement == true)
            {
                // The flag is cleared on the preset element itself, so mapping changes the
                // element. The field is auto-increment either way, and an empty default and value
                // both fall back to "0".
                reviewParameter.AutoIncrement = null;
                field = new ReviewFieldInteger
                        {
                            DefaultValue = string.IsNullOrEmpty(reviewParameter.DefaultValue) ? "0" : reviewParameter.DefaultValue,
                            Value = string.IsNullOrEmpty(reviewParameter.Value) ? string.IsNullOrEmpty(reviewParameter.DefaultValue) ? "0" : reviewParameter.DefaultValue : reviewParameter.Value,
                            AutoIncrement = true
                        };
            }
            else if(reviewParameter.Type.Equals(ReviewElementType.Boolean) ||
                    ((reviewParameter.DefaultValue != null) &&
                     reviewParameter.DefaultValue.In(StringComparison.InvariantCultureIgnoreCase, "true", "false")))
            {
                // Convert.ToBoolean accepts "true" and "false" in any case and maps null to false.
                field = new ReviewFieldBoolean
                        {
                            DefaultValue = Convert.ToBoolean(reviewParameter.DefaultValue),
                            Value = string.IsNullOrEmpty(reviewParameter.Value) ? Convert.ToBoolean(reviewParameter.DefaultValue) : Convert.ToBoolean(reviewParameter.Value)
                        };
            }
            else if(reviewParameter.Type.Equals(ReviewElementType.DATE) ||
                    ((reviewParameter.DefaultValue != null) &&
                     reviewParameter.DefaultValue.ToLowerInvariant() == @"{date}"))
            {
                field = new ReviewFieldDateTime
                        {
                            DateEnabled = true
                        };

                // A non-empty value must be year-month-day with dashes and is parsed with the
                // invariant culture; an empty value leaves the field without a date.
                if(string.IsNullOrEmpty(reviewParameter.Value))
                {
                    (field as ReviewFieldDateTime).Value = null;
                }
                else
                {
                    (field as ReviewFieldDateTime).Value =
                        DateTime.ParseExact(reviewParameter.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
            else if(reviewParameter.Type.Equals(ReviewElementType.HIDDEN))
            {
                // Hidden fields ignore the element's stored value and always start from the
                // default.
                field = new ReviewFieldHidden
                        {
                            DefaultValue = reviewParameter.DefaultValue,
                            Value = reviewParameter.DefaultValue
                        };
            }
            else if(reviewParameter.Type.Equals(ReviewElementType.AutoIncrement))
            {
                // Like the integer case, the flag on the element is cleared and "0" replaces an
                // empty default or value.
                reviewParameter.AutoIncrement = null;
                // The AutoIncrement element type maps to an integer field with AutoIncrement set
                // to true.
                field = new ReviewFieldInteger
                        {
                            DefaultValue = string.IsNullOrEmpty(reviewParameter.DefaultValue) ? "0" : reviewParameter.DefaultValue,
                            Value = string.IsNullOrEmpty(reviewParameter.Value) ? string.IsNullOrEmpty(reviewParameter.DefaultValue) ? "0" : reviewParameter.DefaultValue : reviewParameter.Value,
                            AutoIncrement = true
                        };
            }
            else
            {
                field = new ReviewFieldString
                        {
                            DefaultValue = reviewParameter.DefaultValue,
                            Value = string.IsNullOrEmpty(reviewParameter.Value) ? reviewParameter.DefaultValue : reviewParameter.Value
                        };

                if(SettingProvider.Instance.VAR_SOURCENAME.Equals((field as ReviewFieldString).DefaultValue))
                {
                    (field as ReviewFieldString).Persistent = PersistenceType.Global;
                }
            }

            if(field != null)
            {
                // Settings shared by every kind follow the branch. The header is the name without
                // braces, and persistence and mandatory fall back to their default values when the
                // element leaves them unset.
                field.Header = reviewParameter.Name.TrimStart('{').TrimEnd('}');
                field.Variable = reviewParameter.Name;
                field.Persistent = reviewParameter.Persistency.GetValueOrDefault();
                field.Mandatory = reviewParameter.Mandatory.GetValueOrDefault();

                reviewCollection.Fields.Add(field);
            }
        }

        return reviewCollection;
    }

    /// <summary>
    /// Maps the <see cref="IconikParameters"/> and their current value based on the source review fields and source file.
    /// </summary>
    public static Dictionary<string, string> MapToIconikParameters(this WorkFlowCopy workFlow, string[] iconikParametersArray, string calculatedLabel, CustomDateTime dateTime, string incrementer)
    {
        // Keys are field headers or variable names without braces. The workflow's own parameter
        // list takes precedence over the passed array when it is non-empty.
        var iconikParameters = new Dictionary<string, string>();

        var iconikParameterTokens = workFlow.IconikParameters != null && workFlow.IconikParameters.Length > 0 ? workFlow.IconikParameters : iconikParametersArray;
        if(iconikParameterTokens != null)
        {
            if(workFlow.ClipReview != null)
            {
                // Clip review parameters get an empty placeholder keyed by the field header.
                foreach(var iconikParameter in iconikParameterTokens)
                {
                    var matchingClipReviewField =
                        workFlow.ClipReview.Fields.FirstOrDefault(
                            f => f.Variable.Equals(iconikParameter, StringComparison.InvariantCultureIgnoreCase));

                    if(matchingClipReviewField != null)
                    {
                        // The default value is for now an empty value as we don't want to add the default variable here. We first want to add the default value after initial review (when it is known what will be available) then override.
                        iconikParameters.Add(matchingClipReviewField.Header, string.Empty);
                    }
                }
            }

            if(workFlow.SourceReview != null)
            {
                foreach(var iconikParameter in iconikParameterTokens)
                {
                    // When a label pattern is used, the source-name parameter carries the computed
                    // label instead of a review value.
                    if(iconikParameter.Equals(SettingProvider.Instance.VAR_SOURCENAME) && workFlow.LabelPatternIsUsed)
                    {
                        iconikParameters.Add(iconikParameter, calculatedLabel);
                        continue;
                    }

                    var matchingSourceReviewField =
                        workFlow.SourceReview.Fields.FirstOrDefault(
                            f => f.Variable.Equals(iconikParameter, StringComparison.InvariantCultureIgnoreCase));

                    if(matchingSourceReviewField != null)
                    {
                        var value = matchingSourceReviewField.ValueToString(null);

                        // A header already added from the clip review is overwritten with the
                        // source review value, and null becomes an empty string.
                        if(iconikParameters.ContainsKey(matchingSourceReviewField.Header))
                        {
                            iconikParameters[matchingSourceReviewField.Header] = value ?? string.Empty;
                        }
                        else
                        {
                            iconikParameters.Add(matchingSourceReviewField.Header, value ?? string.Empty);
                        }
                    }
                }
            }

            // Each default variable not yet present is then added under its name without braces,
            // with the token alone resolved against dateTime, label and incrementer.
            foreach(var iconikParameter in iconikParameterTokens.Where(parameter => parameter.In(SettingProvider.Instance.DefaultVariables)))
            {
                var trimmedParameter = iconikParameter.TrimStart('{').TrimEnd('}');
                if(!iconikParameters.ContainsKey(trimmedParameter))
                {
                    var dynamicValue = iconikParameter.ReplaceFixedVariablesInValue(dateTime, calculatedLabel, incrementer, null);
                    iconikParameters.Add(trimmedParameter, dynamicValue);
                }
            }
        }

        return iconikParameters;
    }

    /// <summary>
    /// Copies review values from a source <see cref="ReviewCollection"/> to a destination <see cref="ReviewCollection"/>.
    /// </summary>
    public static void CopyReviewValues(this ReviewCollection source, ReviewCollection destination, bool forceCopy = false)
    {
        // A null destination is ignored. Fields are paired by Variable ignoring case, and source
        // fields with no partner are skipped.
        if(destination != null)
        {
            foreach(var field in source.Fields)
            {
                var matchedDestinationField = destination.Fields.FirstOrDefault(destF =>
                    destF.Variable.Equals(field.Variable, StringComparison.InvariantCultureIgnoreCase));

                // Untouched source fields are copied only with forceCopy, so unedited source
                // defaults do not overwrite destination values.
                if(matchedDestinationField != null && (!field.IsPristine || forceCopy))
                {
                    // Each block copies only when source and destination share the field type and
                    // then skips the remaining checks; when the types differ, nothing is copied.
                    if(matchedDestinationField is ReviewFieldString)
                    {
                        if((field as ReviewFieldString) is { } sourceField)
                        {
                            matchedDestinationField.SetValue(sourceField.Value);
                            continue;
                        }
                    }

                    if(matchedDestinationField is ReviewFieldInteger)
                    {
                        if((field as ReviewFieldInteger) is { } sourceField)
                        {
                            matchedDestinationField.SetValue(sourceField.Value);
                            continue;
                        }
                    }

                    if(matchedDestinationField is ReviewFieldDateTime)
                    {
                        if((field as ReviewFieldDateTime) is { } sourceField)
                        {
                            // Date fields are set through a pair of a fresh CustomDateTime and the
                            // source value.
                            matchedDestinationField.SetValue(
                                new Tuple<CustomDateTime, DateTime?>(new CustomDateTime(),
                                    sourceField.Value));
                            continue;
                        }
                    }

                    if(matchedDestinationField is ReviewFieldSelection)
                    {
                        if(field is ReviewFieldSelection sourceField)
                        {
                            (matchedDestinationField as ReviewFieldSelection).SelectedKey =
                                sourceField.SelectedKey;
                            // The selected key is copied before the value, so the destination's
                            // key and value come from the same source field.
                            matchedDestinationField.SetValue(sourceField.Value);
                            continue;
                        }
                    }

                    if(matchedDestinationField is ReviewFieldBoolean)
                    {
                        if((field as ReviewFieldBoolean) is { } sourceField)
                        {
                            matchedDestinationField.SetValue(sourceField.Value);
                            continue;
                        }
                    }

                    if(matchedDestinationField is ReviewFieldHidden)
                    {
                        if(field is ReviewFieldHidden sourceField)
                        {
                            matchedDestinationField.SetValue(sourceField.Value);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears a <see cref="WorkFlowCopy"/>.
    /// </summary>
    public static void Clear(this WorkFlowCopy workFlow)
    {
        // Every source review field returns to its reset value.
        foreach(var reviewField in workFlow.SourceReview.Fields)
        {
            reviewField.ResetValue();
        }

        // The counter restarts at 1, padded to its old width but at least three digits: "0042"
        // becomes "0001", "7" becomes "001".
        workFlow.Incrementer = 1.ToString(
            "D" + Math.Max(3, workFlow.Incrementer.Length));
    }

    /// <summary>
    /// Returns a <see cref="WorkFlowCopy"/> with default values for patterns. 
    /// </summary>
    public static WorkFlowCopy WithDefaultPatterns(this WorkFlowCopy workFlow)
    {
        // Only empty patterns get defaults: the file-name token alone for renaming and the
        // source-name token alone for folders.
        workFlow.RenamePattern = string.IsNullOrEmpty(workFlow.RenamePattern) ? SettingProvider.Instance.VAR_FILENAME : workFlow.RenamePattern;
        workFlow.FolderFormat = string.IsNullOrEmpty(workFlow.FolderFormat) ? SettingProvider.Instance.VAR_SOURCENAME : workFlow.FolderFormat;

        return workFlow;
    }

    /// <summary>
    /// Returns a <see cref="WorkFlowCopy"/> populated with the organize settings.
    /// </summary>
    public static WorkFlowCopy PopulatedWithOrganizeSettings(this WorkFlowCopy workFlow)
    {
        // Patterns, counter, filter rules and folder handling are overwritten from the global
        // settings, then review fields are derived; AddVariablesToSourceReview adds nothing if
        // SourceReview is already set.
        workFlow.RenamePattern = SettingProvider.Instance.GetValue<string>("RenamePattern");
        workFlow.FolderFormat = SettingProvider.Instance.GetValue<string>("FolderFormatPattern");
        workFlow.Incrementer = SettingProvider.Instance.GetValue<string>("FolderFormatIncrementer");
        workFlow.LabelPattern = SettingProvider.Instance.GetValue<string>("LabelPattern");
        workFlow.FilterRules =
            SettingProvider.Instance.GetValue<string>("FilterRules")
                           .JsonToFilterRules();
        workFlow.IgnoreFoldersType =
            SettingProvider.Instance.GetValue<IgnoreFoldersType>("IgnoreFolders");

        workFlow.AddVariablesToSourceReview();

        return workFlow;
    }

    /// <summary>
    /// Compares the values against a <see cref="WorkFlowCopy"/>, returns true if the values are all empty.
    /// </summary>
    public static bool OrganizeValuesAreDefault(this WorkFlowCopy workFlow)
    {
        // True only when there is no filter wildcard, no pattern and no folder-ignore option.
        return string.IsNullOrEmpty(workFlow.FilterRules.ToWildCardsString()) && string.IsNullOrEmpty(workFlow.RenamePattern) &&
               string.IsNullOrEmpty(workFlow.FolderFormat) && string.IsNullOrEmpty(workFlow.LabelPattern) &&
               workFlow.IgnoreFoldersType == IgnoreFoldersType.OFF;
    }

    /// <summary>
    /// Returns true if the <see cref="WorkFlowCopy"/> has a review set with at least one field, and aren't all fields default fields.
    /// </summary>
    public static bool HasCustomVariablesOrSourceReview(this WorkFlowCopy workFlow)
    {
        // A null or empty collection counts as no review. Otherwise AlwaysShow, or any field whose
        // variable is not a default variable, makes it custom.
        if(workFlow.SourceReview?.Fields.Count > 0)
        {
            return workFlow.SourceReview.AlwaysShow ||
                !workFlow.SourceReview.Fields.All(field =>
                    field.Variable.In(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.DefaultVariables));
        }

        return false;
    }

    /// <summary>
    /// Resets source name to its default value.
    /// </summary>
    public static WorkFlowCopy ResetSourceName(WorkFlowCopy workFlow)
    {
        if(workFlow.SourceReview != null)
        {
            // Every string field goes back to its default, not only a field for the source name.
            workFlow.SourceReview.Fields
                .Where(field => field is ReviewFieldString)
                .ToList()
                .ForEach(srf => (srf as ReviewFieldString).Value = (srf as ReviewFieldString).DefaultValue);
        }

        return workFlow;
    }


    public static WorkFlowCopy GetDefaultWorkFlowCopy()
    {
        // New copies start with empty patterns, the counter "001", no filter rules, folders not
        // ignored, and the hash type from settings.
        var workFlowCopy = new WorkFlowCopy();
        workFlowCopy.HashType = SettingProvider.Instance.GetValue<HashTypeEnum>("HashingHashType");
        workFlowCopy.RenamePattern = string.Empty;
        workFlowCopy.FolderFormat = string.Empty;
        workFlowCopy.LabelPattern = string.Empty;
        workFlowCopy.Incrementer = "001";
        workFlowCopy.FilterRules = new IFilterRule[0];
        workFlowCopy.IgnoreFoldersType = IgnoreFoldersType.OFF;

        return workFlowCopy;
    }

    /// <summary>
    /// Verification workflows take only the hash type from settings.
    /// </summary>
    public static WorkFlowVerification GetDefaultWorkFlowVerification()
    {
        return new WorkFlowVerification
               {
                   HashType =
                       SettingProvider.Instance.GetValue<HashTypeEnum>("HashingHashType")
               };
    }

    public static bool ExtractVariablesFromCustomLabel(WorkFlowCopy workFlowCopy, string customLabel, string sourceName, out Dictionary<string, string> variables)
    {
        // The dictionary is always assigned and stays empty unless values are extracted below.
        variables = new Dictionary<string, string>();

        // No custom label, no variables.
        if(customLabel == null)
        {
            return true;
        }

        // No variables in label pattern used in rename or folder format, no variables.
        if (!workFlowCopy.LabelPatternVariablesUsedInRenamePatternOrFolderFormat)
        {
            return true;
        }

        // Prepare the regex.
        var regex = BuildRegexFromLabelPattern(
            workFlowCopy.LabelPattern,
            sourceName,
            workFlowCopy.Incrementer.Length);

        // The regex is unanchored, so the label only needs to contain a run that fits. False tells
        // the caller the label does not follow the label pattern, and no values are extracted.
        if (!regex.IsMatch(customLabel))
        {
            return false;
        }

        // Extract the values.
        variables = DistilValuesFromCustomLabel(regex, customLabel);

        return true;
    }

    private static Dictionary<string, string> DistilValuesFromCustomLabel(Regex regex,
        string customLabel)
    {
        var values = new Dictionary<string, string>();

        // Only the counter and the date and time parts are extracted. Each is keyed by its
        // canonical variable, so it overrides the computed value in ReplaceFixedVariablesInValue.
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_SOURCECOUNTER);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_YEAR4);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_YEAR2);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_MONTH);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_DAY);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_HOUR);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_MINUTE);
        AddMatchedVariableToDictionary(regex, customLabel, values, SettingProvider.Instance.VAR_SECOND);

        return values;
    }

    private static void AddMatchedVariableToDictionary(Regex regex, string label,
        Dictionary<string, string> variables, string variable)
    {
        // Looking up a group name the regex does not define gives an unsuccessful group with an
        // empty value, so variables missing from the label pattern are skipped. The label is
        // matched again for each variable.
        var value = regex.Match(label).Groups[GetRegexGroupName(variable)].Value;
        if(!string.IsNullOrEmpty(value))
        {
            variables.Add(variable, value);
        }
    }

    /// <summary>
    /// Turns the label pattern into a regex with one named group per supported token. Only the
    /// counter and date groups can capture. The source name is matched literally and other tokens
    /// are kept as they are.
    /// </summary>
    private static Regex BuildRegexFromLabelPattern(string labelPattern, string sourceName, int incrementerLength)
    {
        var regexLabelPattern = string.Empty;
        var currentVariableRegex = new Regex(@"{[^{}]+}");
        // isFirstMatch turns true once a token has been emitted, and notSupportedCharacters holds
        // the text of the earliest token found in the current pass.
        var isFirstMatch = false;
        var notSupportedCharacters = string.Empty;

        // Build regex iteratively from the labelPattern and the incrementer value
        while(labelPattern.Length > 0)
        {
            // Find the next match in the label pattern
            var firstRegexMatchIndex = -1;
            // Each pass scans the remaining pattern and keeps the earliest token that contains one
            // of the supported variables.
            foreach(Match match in currentVariableRegex.Matches(labelPattern))
            {
                if (match.Value.ContainsAny(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.VAR_SOURCENAME, SettingProvider.Instance.VAR_SOURCECOUNTER,
                       SettingProvider.Instance.VAR_YEAR4, SettingProvider.Instance.VAR_YEAR2,
                       SettingProvider.Instance.VAR_MONTH, SettingProvider.Instance.VAR_DAY,
                       SettingProvider.Instance.VAR_HOUR, SettingProvider.Instance.VAR_MINUTE,
                       SettingProvider.Instance.VAR_SECOND))
                {
                    if(firstRegexMatchIndex == -1 || match.Index < firstRegexMatchIndex)
                    {
                        firstRegexMatchIndex = match.Index;
                        notSupportedCharacters = match.Value;
                    }
                }
            }

            if(firstRegexMatchIndex > -1)
            {
                // Literal text between two tokens becomes "." with a count of its length, so any
                // characters of that count match. Text before the first token and after the last
                // is dropped. Example: "ab", T1, "--", T2, "z" becomes T1, .{2}, T2.
                if(isFirstMatch &&
                   firstRegexMatchIndex > 0) // Check for previous iteration match, or this is a first match
                {
                    // Always add previously unmatched characters before the match. We don't known what it might be so exact matches are needed.
                    regexLabelPattern += $@".{{{firstRegexMatchIndex}}}{notSupportedCharacters}";
                }
                else
                {
                    regexLabelPattern += notSupportedCharacters;
                }

                // The remaining pattern continues right after the emitted token; when no token is
                // left, the loop ends.
                labelPattern = labelPattern.Substring(firstRegexMatchIndex + notSupportedCharacters.Length);

                isFirstMatch = true;
            }
            // No match found, store excess characters and break.
            else
            {
                labelPattern = string.Empty;
            }
        }

        // Tokens then become regex parts. The source name is matched literally, escaped, and an
        // empty string when null. The counter becomes a named group of at least the incrementer's
        // width in digits ("001" gives [0-9]{3,}), the four-digit year four digits, and the other
        // parts two digits each.
        regexLabelPattern =
            regexLabelPattern.Replace(SettingProvider.Instance.VAR_SOURCENAME, Regex.Escape(sourceName ?? string.Empty))
                   .Replace(SettingProvider.Instance.VAR_SOURCECOUNTER, $"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_SOURCECOUNTER)}>[0-9]{{{incrementerLength},}})")
                   .Replace(SettingProvider.Instance.VAR_YEAR4, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_YEAR4)}>[0-9]{{4}})")
                   .Replace(SettingProvider.Instance.VAR_YEAR2, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_YEAR2)}>[0-9]{{2}})")
                   .Replace(SettingProvider.Instance.VAR_MONTH, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_MONTH)}>[0-9]{{2}})")
                   .Replace(SettingProvider.Instance.VAR_DAY, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_DAY)}>[0-9]{{2}})")
                   .Replace(SettingProvider.Instance.VAR_HOUR, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_HOUR)}>[0-9]{{2}})")
                   .Replace(SettingProvider.Instance.VAR_MINUTE, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_MINUTE)}>[0-9]{{2}})")
                   .Replace(SettingProvider.Instance.VAR_SECOND, $@"(?<{GetRegexGroupName(SettingProvider.Instance.VAR_SECOND)}>[0-9]{{2}})");

        return new Regex(regexLabelPattern);
    }

    private static string GetRegexGroupName(string variable)
    {
        // Group names drop braces and spaces, because .NET group names must consist of word
        // characters.
        return variable.TrimStart('{').TrimEnd('}').Replace(" ", "");
    }

    public static ReviewElementType? ToParameterType(this IReviewField reviewField)
    {
        // Each known field class maps to its element type; any other class gives null, and
        // MapToPreset then leaves the element type unset.
        return reviewField is ReviewFieldString
                   ? ReviewElementType.String
                   : reviewField is ReviewFieldSelection
                       ? ReviewElementType.Selection
                       : reviewField is ReviewFieldInteger
                           ? ReviewElementType.Integer
                           : reviewField is ReviewFieldBoolean
                               ? ReviewElementType.Boolean
                               : reviewField is ReviewFieldDateTime
                                   ? ReviewElementType.DATE
                                   : reviewField is ReviewFieldHidden
                                       ? ReviewElementType.HIDDEN
                                       : null;
    }

    public static string SanatizePattern(this string pattern, params string[] characters)
    {
        // A null list leaves the pattern unchanged.
        if(characters == null)
        {
            return pattern;
        }

        // After doubled list characters are handled, any leading and trailing characters from the
        // list are trimmed repeatedly, ignoring case, until the text neither starts nor ends with
        // one of them.
        pattern = pattern.RemoveDoubleCharacters(characters);

        while(pattern.StartsWithAny(StringComparison.InvariantCultureIgnoreCase, characters))
        {
            pattern = pattern.TrimStartAny(StringComparison.InvariantCultureIgnoreCase, characters);
        }

        while(pattern.EndsWithAny(StringComparison.InvariantCultureIgnoreCase, characters))
        {
            pattern = pattern.TrimEndAny(StringComparison.InvariantCultureIgnoreCase, characters);
        }

        return pattern;
    }

    public static bool IncrementerIsUsed(this string pattern)
    {
        // Null means not used, and matching ignores case.
        return pattern != null && pattern.ContainsAny(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.VAR_SOURCECOUNTER);
    }

    public static bool FileCounterIsUsed(this string pattern)
    {
        // The closing brace is dropped, so width variants of the file-counter token also count.
        return pattern != null && pattern.ContainsAny(StringComparison.InvariantCultureIgnoreCase, SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}'));
    }

    public static bool SortIntoFoldersIsUsed(this string pattern)
    {
        // True for any of the listed file-date variables or the extension, ignoring case; null
        // means not used.
        return pattern != null && pattern.ContainsAny(StringComparison.InvariantCultureIgnoreCase,
                SettingProvider.Instance.VAR_FILE_EXTENSION,
                SettingProvider.Instance.VAR_FILE_YEAR4,
                SettingProvider.Instance.VAR_FILE_YEAR2,
                SettingProvider.Instance.VAR_FILE_MONTH,
                SettingProvider.Instance.VAR_FILE_DAY,
                SettingProvider.Instance.VAR_FILE_HOUR,
                SettingProvider.Instance.VAR_FILE_MINUTE,
                SettingProvider.Instance.VAR_FILE_SECOND);
    }

    public static bool ContentDateIsUsed(this string pattern)
    {
        // True if any listed content-date variable appears, ignoring case; UpdateWithContentDate
        // is what resolves these.
        return pattern != null && pattern.ContainsAny(StringComparison.InvariantCultureIgnoreCase,
                SettingProvider.Instance.VAR_CONTENT_YEAR4,
                SettingProvider.Instance.VAR_CONTENT_YEAR2,
                SettingProvider.Instance.VAR_CONTENT_MONTH,
                SettingProvider.Instance.VAR_CONTENT_DAY,
                SettingProvider.Instance.VAR_CONTENT_HOUR,
                SettingProvider.Instance.VAR_CONTENT_MINUTE,
                SettingProvider.Instance.VAR_CONTENT_SECOND);
    }

    public static bool ContentDateIsUsed(this ReviewCollection reviewCollection)
    {
        if(reviewCollection == null)
        {
            return false;
        }

        // A review uses content dates when any field's string value contains such a variable; a
        // null collection counts as not using them.
        return reviewCollection.Fields.Any(field => field.ValueToString(null).ContentDateIsUsed());
    }
}
