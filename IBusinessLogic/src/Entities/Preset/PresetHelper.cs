/*
 * Reads and writes preset files as JSON arrays and validates new preset names. LoadPresets either
 * deserializes a single file directly or, for a folder, reads each .hedge and .offshoot file
 * through GetPresetsFromFile. That method detects the format version, upgrades old-format presets
 * and writes them back, and fills in missing names, filters and counters. A folder holding only
 * the placeholder CreateFirstPreset.hedge first gets a starter preset built from the settings.
 * SavePresets writes into the PresetsLocation setting, one file per FileName, and both loading and
 * saving log errors instead of throwing.
 */
using IBusinessLogic.Entities.Filter;
using log4net;
using Newtonsoft.Json;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace IBusinessLogic.Entities.Preset
{
    public static class PresetHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Any failure is logged and yields an empty list. Within one file, presets with the same
        /// Name keep only the first, while duplicates across files are all kept. A single file is
        /// deserialized as-is, without version upgrade or normalization. A path that is neither a
        /// folder nor an existing file logs an error only when it has an extension.
        /// </summary>
        public static List<Preset> LoadPresets(string path)
        {
            try
            {                
                if (FileFolderHelper.IsFolder(path))
                {
                    FileFolderHelper.GetFilesFromDirectory(path, out string[] hedgePresetFiles, out _, out _, false, "*.hedge");
                    FileFolderHelper.GetFilesFromDirectory(path, out string[] offshootPresetFiles, out _, out _, false, "*.offshoot");

                    string[] resultingPresetFiles = hedgePresetFiles.Concat(offshootPresetFiles).ToArray();
                    // When the placeholder is the only preset file, it is replaced by the path of
                    // a freshly created starter preset, which is then loaded like any other file.
                    if (resultingPresetFiles.Length == 1 && Path.GetFileName(resultingPresetFiles[0]).Equals("CreateFirstPreset.hedge"))
                    {
                        resultingPresetFiles[0] = CreateMyFirstTemplate();
                    }

                    List<Preset> presets = new();
                    foreach (string file in resultingPresetFiles)
                    {
                        // A bad file is logged and skipped so the remaining files still load.
                        try
                        {
                            List<Preset> presetsToAdd = GetPresetsFromFile(file);
                            presets.AddRange(presetsToAdd
                                .GroupBy(pta => pta.Name)
                                .Select(group => group.First()));                            
                        }
                        catch (Exception e)
                        {
                            _logger.Error("An exception occurred in Loading Preset file '" + file + "'. Message: " + e.Message);
                        }
                    }

                    return presets
                        .OrderBy(preset => preset.Name)
                        .ToList();

                }
                else if (File.Exists(path))
                {
                    return JsonConvert.DeserializeObject<List<Preset>>(File.ReadAllText(path));
                }
                else
                {
                    if (Path.HasExtension(path))
                    {
                        _logger.Error("Preset file '" + path + "' does not exist.");
                    }

                    return new List<Preset>();
                }
            }
            catch (Exception exception)
            {
                _logger.Error("An exception occurred in LoadPresets. Message: " + exception.Message);
                return new List<Preset>();
            }
        }

        /// <summary>
        /// Reads the file and upgrades it if its version is 0 or less, then normalizes each preset.
        /// Upgraded presets are saved back under the same file name, so the next load reads the new
        /// format.
        /// </summary>
        private static List<Preset> GetPresetsFromFile(string file)
        {
            string presetJsonContent = File.ReadAllText(file);
            // The version comes from the first array element only; an empty array throws here and
            // the caller skips the file.
            double version = GetPresetVersion(presetJsonContent);

            List<Preset> presetsToAdd = null;
            bool updatedPreset = false;
            if (version > 0)
            {
                presetsToAdd = JsonConvert.DeserializeObject<List<Preset>>(presetJsonContent);
            }
            else
            {
                List<Preset_V0> deprecatedPreservatives = JsonConvert.DeserializeObject<List<Preset_V0>>(presetJsonContent);
                presetsToAdd = UpdateDeprecatedPresets(deprecatedPreservatives);
                updatedPreset = true;
            }

            int i = 0;
            presetsToAdd.ForEach(pta =>
            {
                // FileName is the key SavePresets groups on when writing back.
                pta.FileName = Path.GetFileName(file);
                // Only unnamed presets get a generated name, and the counter advances only for
                // them. In "Shoot.hedge" with three presets where the last two are unnamed, those
                // become "Shoot - 0" and "Shoot - 1"; a lone unnamed preset is just "Shoot".
                pta.Name ??=
                    Path.GetFileNameWithoutExtension(file) +
                    (presetsToAdd.Count <= 1 ? "" : $" - {i++}");
                HandleFileFilters(pta);
                pta.SanatizePatterns =
                    pta.SanatizePatterns == null ?
                    [] : pta.SanatizePatterns.Where(chr => !string.IsNullOrEmpty(chr)).ToArray();

                // A missing counter defaults to "001".
                pta.SourceCounter ??= 1.ToString("D3");
            });


            if(updatedPreset)
            {
                SavePresets(presetsToAdd, Path.GetFileName(file));
            }
            return presetsToAdd;
        }

        /// <summary>
        /// When both filter lists are null or both are empty, the preset ends up with an empty
        /// DoNotCopyFiles and a null CopyOnlyFiles. Otherwise the first non-empty list,
        /// DoNotCopyFiles checked first, loses its null and empty entries, and the other list is
        /// left as is.
        /// </summary>
        private static void HandleFileFilters(Preset preset)
        {
            if( (preset.DoNotCopyFiles == null && preset.CopyOnlyFiles == null) ||
                (preset.DoNotCopyFiles != null && preset.DoNotCopyFiles.Length == 0 && preset.CopyOnlyFiles != null && preset.CopyOnlyFiles.Length == 0))
            {
                preset.DoNotCopyFiles = new string[]{};
                preset.CopyOnlyFiles = null;
            }
            else if (preset.DoNotCopyFiles != null && preset.DoNotCopyFiles.Length > 0)
            {
                preset.DoNotCopyFiles = preset.DoNotCopyFiles.Where(ext => !string.IsNullOrEmpty(ext)).ToArray();
            }
            else if (preset.CopyOnlyFiles != null && preset.CopyOnlyFiles.Length > 0)
            {
                preset.CopyOnlyFiles = preset.CopyOnlyFiles.Where(ext => !string.IsNullOrEmpty(ext)).ToArray();
            }            
        }

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads as 1.5 in any locale; a null version
        /// converts to 0, which marks the old format.
        /// </summary>
        private static double GetPresetVersion(string json)
        {
            return Convert.ToDouble(JsonConvert.DeserializeObject<List<PresetVersion>>(json)[0].Version, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps each old preset onto a version 1.0 preset field by field, rebuilding review
        /// parameters as review elements of the same count and order.
        /// </summary>
        private static List<Preset> UpdateDeprecatedPresets(List<Preset_V0> deprecatedPresets)
        {
            List<Preset> presets = new List<Preset>();
            foreach (Preset_V0 p in deprecatedPresets)
            {
                int i = 0;
                Preset preset = new Preset
                {
                    Version = "1.0",
                    Name = p.Name,
                    Description = p.Description,
                    DoNotCopyFiles = p.DoNotCopyFiles,
                    CopyOnlyFiles = p.CopyOnlyFiles,
                    RenamePattern = p.RenamePattern,
                    FolderPattern = p.FolderPattern,
                    LabelPattern = p.LabelPattern,
                    SourceCounter = p.SourceCounter,
                    FlattenFolders = p.FlattenFolders,
                    IgnoreEmptyFolders = p.IgnoreEmptyFolders,
                    IgnoreBundles = p.IgnoreBundles,
                    IconikSidecarElements = p.IconikSidecarParameterNames,
                    SanatizePatterns = []
                };
                if (p.SourceReviewParameters != null && p.SourceReviewParameters.Length > 0)
                {
                    preset.SourceReviewElements = new ReviewElement[p.SourceReviewParameters.Length];
                    i = 0;
                    p.SourceReviewParameters.ToList().ForEach(srp =>
                    {
                        preset.SourceReviewElements[i] = new()
                        {
                            Name = srp.ParameterName,
                            Value = srp.Value,
                            DefaultValue = srp.DefaultValue,
                            AutoIncrement = srp.AutoIncrement,
                        };
                        
                        // The type comes from the first matching rule: auto-increment; then a
                        // default of "true" or "false" in any case gives a checkbox; then "{date}"
                        // gives a date. After that, option labels give a combo box whose options
                        // use each label as both name and value. A parameter matching none keeps
                        // the default type.
                        if (srp.AutoIncrement.HasValue && srp.AutoIncrement.Value)
                        {
                            preset.SourceReviewElements[i].Type = ReviewElementType.AutoIncremental;
                        }
                        else if (CollectionHelper.In(srp.DefaultValue?.ToLowerInvariant(), "true", "false"))
                        {
                            preset.SourceReviewElements[i].Type = ReviewElementType.CHECKBOX;
                        }
                        else if (srp.DefaultValue?.ToLowerInvariant() == "{date}")
                        {
                            preset.SourceReviewElements[i].Type = ReviewElementType.DATE;
                        }
                        else if (srp.OptionLabels != null && srp.OptionLabels.Length > 0)
                        {
                            preset.SourceReviewElements[i].Type = ReviewElementType.ComboBox;
                            preset.SourceReviewElements[i].Options = srp.OptionLabels.ToList().Select(option => new ReviewOption 
                            {
                                Name = option,
                                Value = option,
                            }).ToArray();
                            
                        }
                        // The index is shared with the lambda so each element lands at its
                        // parameter's position; it is reset for every preset.
                        i++;
                    });
                }

                presets.Add(preset);
            }

            return presets;
        }

        /// <summary>
        /// Builds the starter preset from the settings and saves it. It then removes the
        /// placeholder file, ignoring any failure, and returns the new file's path in the presets
        /// location.
        /// </summary>
        private static string CreateMyFirstTemplate()
        {
            
            string folderFormatPattern = OffShootSettings.SettingProvider.Instance.GetValue<string>("FolderFormatPattern");
            string renamePattern = OffShootSettings.SettingProvider.Instance.GetValue<string>("RenamePattern");
            string filterRules = OffShootSettings.SettingProvider.Instance.GetValue<string>("FilterRules");
            string folderFormatIncrementer = OffShootSettings.SettingProvider.Instance.GetValue<string>("FolderFormatIncrementer");
            string labelPattern = OffShootSettings.SettingProvider.Instance.GetValue<string>("LabelPattern");

            List<Preset> presets = new List<Preset>();
            presets.Add(new Preset()
            {
                Name = @"My First Preset",
                FileName = @"My First Preset.hedge",
                FolderPattern = folderFormatPattern,
                RenamePattern = renamePattern,
                SourceCounter = folderFormatIncrementer,
                DoNotCopyFiles = FilterRuleHelper.JsonToFilterRules(filterRules).ToWildCardsArray(),
                LabelPattern = labelPattern,
                SanatizePatterns = []
            });

            SavePresets(presets);
            try
            {
                File.Delete(Path.Combine(OffShootSettings.SettingProvider.Instance.GetValue<string>("PresetsLocation"), "CreateFirstPreset.hedge"));
            }
            catch 
            { 
            }            
            return Path.Combine(OffShootSettings.SettingProvider.Instance.GetValue<string>("PresetsLocation"), "My First Preset.hedge");
        }

        /// <summary>
        /// With fileName given, only the group whose FileName equals it is written; otherwise every
        /// group is. Presets without a FileName are never written, and presets sharing one are
        /// serialized together as one indented JSON array. Any directory part of FileName is
        /// dropped, so files land directly in the presets location.
        /// </summary>
        public static void SavePresets(List<Preset> presets, string fileName = null)
        {
            try
            {
                string presetsLocation = OffShootSettings.SettingProvider.Instance.GetValue<string>("PresetsLocation");
                if (FileFolderHelper.CreateFolderIfNotExists(presetsLocation))
                {
                    presets
                        .Where(p => !String.IsNullOrEmpty(p.FileName))
                        .GroupBy(x => x.FileName)
                        .ToList()
                        .ForEach(group =>
                        {
                            if (String.IsNullOrEmpty(fileName) || group.First().FileName.Equals(fileName))
                            {
                                // OpenOrCreate keeps an existing file's bytes, which is why its
                                // length is cut after writing.
                                using (FileStream fs = new FileStream(Path.Combine(presetsLocation, Path.GetFileName(group.First().FileName)), FileMode.OpenOrCreate))
                                {
                                    using (TextWriter writer = new StreamWriter(fs))
                                    {
                                        writer.WriteLine(JsonConvert.SerializeObject(group, Formatting.Indented));
                                        fs.SetLength(fs.Position); //Cut if there was already text in the file
                                    }
                                }
                            }
                        });
                }
                else
                {
                    _logger.Error("Failed to create preset folder at '" + presetsLocation + "'. Presets could not be saved.");
                }
                
            }
            catch (Exception exception)
            {
                _logger.Error("An exception occurred in SavePresets. Message: " + exception.Message);
            }
        }

    }

    /// <summary>
    /// Rejects a name that, once trimmed, matches an existing preset name ignoring case. Any
    /// non-string value is also rejected, and no error content is returned with the result.
    /// </summary>
    public class PresetNameValidationRule : ValidationRule
    {
        private List<string> _presetNames;

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            bool valid = false;
            if (value is string)
            {
                valid = !_presetNames.Any(name => name.Equals(value.ToString().Trim(), StringComparison.InvariantCultureIgnoreCase));
            }
            return new ValidationResult(valid, null);
        }

        public PresetNameValidationRule(List<string> presetNames)
        {
            _presetNames = presetNames;
        }
    }
}
