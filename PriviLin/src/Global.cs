/*
 * Keeps the settings of this machine in a singleton. Load replaces it from global.json and Save
 * writes it back. config_path tells Settings where its own file lives, so Global.Load has to run
 * before Settings.Load for a stored path to take effect. Both methods log failures instead of
 * throwing, and a failed load keeps the previous instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PriviLin
{
    /// <summary>
    /// Settings of this machine, kept in global.json in the fixed folder "privilin" under the
    /// user's application-data folder. config_path names the folder of the Settings file.
    /// </summary>
    public class Global
    {
        public static Global _instance = new Global();

        /// <summary>
        /// SpecialFolderOption.Create makes the application-data folder exist; the "privilin"
        /// subfolder is created only by Save.
        /// </summary>
        private static string FolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "privilin");

        /// <summary>
        /// By default the Settings file and the wiki storage both sit in this machine's privilin
        /// folder.
        /// </summary>
        public string config_path = FolderPath;
        public string wiki_storage_path = Path.Combine(FolderPath, "wiki");
        public string font_path = "";
        public List<Country> countries = new List<Country>();

        public void SetConfigPath(string path)
        {
            config_path = PathUtilities.NormalizeFileSystemPath(path);
        }

        public static void Load()
        {
            try
            {
                var file = Path.Combine(FolderPath, "global.json");
                _instance = File.Exists(file)
                    ? JsonConvert.DeserializeObject<Global>(File.ReadAllText(file), Settings.JsonSettings) ?? new Global()
                    : new Global();
            }
            catch (Exception e)
            {
                Logger.Log("Error while loading global settings: " + e.Message, Logger.LogType.Error);
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                File.WriteAllText(Path.Combine(FolderPath, "global.json"), JsonConvert.SerializeObject(_instance, Formatting.Indented));
            }
            catch (Exception e)
            {
                Logger.Log("Error while saving global settings: " + e.Message, Logger.LogType.Error);
            }
        }
    }
}
