/*
 * Loads, migrates and keeps a small settings model saved as a hidden JSON file inside a hidden
 * HedgeEnabled folder under a root path the caller gives. GetHedgeEnabledModel reads and
 * deserializes the file, or builds a fresh model when the file is missing or any step fails, and
 * then subscribes to the model's PropertyChanged event. From then on every property change
 * rewrites the whole file, so callers have no save call of their own.
 */
using HedgeEnabled.JsonModel;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using log4net;

namespace HedgeEnabled
{
    public static class HedgeEnabledProvider
    {
        // Logger...
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string HEDGE_ENABLED_FOLDER = "HedgeEnabled";
        private static readonly string HEDGE_ENABLED_FILENAME = "HedgeEnabled.json";

        public static HedgeEnabledModel GetHedgeEnabledModel(string rootPath)
        {
            HedgeEnabledModel modelToReturn = null;
            // The path is built with no check on rootPath.
            string jsonPath = Path.Combine(rootPath, HEDGE_ENABLED_FOLDER, HEDGE_ENABLED_FILENAME);

            try
            {
                if (File.Exists(jsonPath))
                {
                    // Load from preexisting file...
                    string logLine = File.ReadAllText(jsonPath);

                    HedgeEnabledModel preexistingModel = JsonConvert.DeserializeObject<HedgeEnabledModel>(logLine);
                    // The deserialized object is replaced by a fresh one built from its values;
                    // RootPath is not stored in the JSON, so it is null until the next line sets
                    // it.
                    modelToReturn = UpdateToLatestVersion(preexistingModel);

                    // Preserve the current root path.
                    modelToReturn.RootPath = rootPath;
                }
                else
                {
                    // Create a new one...
                    modelToReturn = new HedgeEnabledModel(rootPath);
                }
            }
            catch (Exception ex)
            {
                // Bad JSON, a missing Version field or a file holding only null all fall back to
                // defaults; the bad file is deleted, and a failed delete is ignored.
                _logger.Error("An exception occurred in GetHedgeEnabledModel. Message: " + ex.Message);

                if (File.Exists(jsonPath))
                {
                    try
                    {
                        File.Delete(jsonPath);
                    }
                    catch { }
                }

                modelToReturn = new HedgeEnabledModel(rootPath);
            }

            // Hook up PropertyChanged for data serialization...
            modelToReturn.PropertyChanged += HedgeEnabledModel_PropertyChanged;

            return modelToReturn;
        }

        private static void SaveHedgeEnabledModel(HedgeEnabledModel modelToSave)
        {
            // Any failure, including a null sender or root path, is swallowed, so a change that
            // cannot be written is lost without notice.
            try
            {
                string filepath = Path.Combine(modelToSave.RootPath, HEDGE_ENABLED_FOLDER);
                string jsonPath = Path.Combine(modelToSave.RootPath, HEDGE_ENABLED_FOLDER, HEDGE_ENABLED_FILENAME);
                string jsonValue = JsonConvert.SerializeObject(modelToSave);

                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                    File.SetAttributes(filepath, FileAttributes.Hidden);
                }

                // OpenOrCreate keeps the old bytes, so SetLength cuts the stream at the write
                // position, leaving only the new JSON even when the previous save was longer.
                using (FileStream fs = new FileStream(jsonPath, FileMode.OpenOrCreate))
                {
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        tw.WriteLine(jsonValue);
                        fs.SetLength(fs.Position);
                    }
                }

                File.SetAttributes(jsonPath, FileAttributes.Hidden);
            }
            catch
            {
            }
        }

        private static void HedgeEnabledModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveHedgeEnabledModel(sender as HedgeEnabledModel);
        }

        /// <summary>
        /// A version 0 file yields AutoDestinationEnabled false and SelectedPath null, while
        /// version 1 values carry over unchanged into a model stamped with the latest version.
        /// </summary>
        private static HedgeEnabledModel UpdateToLatestVersion(HedgeEnabledModel modelToUpdate)
        {
            int version = modelToUpdate.Version;
            HedgeEnabledModel updatedModel = new HedgeEnabledModel(modelToUpdate.RootPath)
            {
                AutoDestinationEnabled = version >= 1 ? modelToUpdate.AutoDestinationEnabled : false,
                SelectedPath = version >= 1 ? modelToUpdate.SelectedPath : null
            };

            return updatedModel;
        }
    }
}
