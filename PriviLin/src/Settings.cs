/*
 * Holds all program data in one singleton. Load replaces it from settings.json and Save writes it
 * back, in the folder named by Global.config_path. Code elsewhere, such as AddressCheck, Customer
 * and KasPerson, reads through _instance, so replacing it on load changes the data all of them
 * see. Load and Save log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PriviLin
{
    /// <summary>
    /// The program's data: modules, customers, address sets and export options, kept in
    /// settings.json in Global's config_path.
    /// </summary>
    public class Settings
    {
        public static Settings _instance = new Settings();

        /// <summary>
        /// Lists are replaced on load, not added to.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public ModuleConfig moduleConfig = new ModuleConfig();
        public CustomerSettings customers = new CustomerSettings();
        public AddressSetSettings addressSets = new AddressSetSettings();
        public PdfExportSettings pdfExport = new PdfExportSettings();

        /// <summary>
        /// The path is rebuilt on every access, so a change made through Global.SetConfigPath
        /// applies to the next Load or Save. A file URI stored in config_path is turned into a
        /// local path.
        /// </summary>
        private static string FilePath => Path.Combine(PathUtilities.NormalizeFileSystemPath(Global._instance.config_path), "settings.json");

        public static void Load()
        {
            try
            {
                // A missing file or JSON holding null gives fresh defaults. A read or parse
                // failure leaves the earlier instance in place.
                _instance = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath), JsonSettings) ?? new Settings()
                    : new Settings();
            }
            catch (Exception e)
            {
                Logger.Log("Error while loading settings: " + e.Message, Logger.LogType.Error);
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Saving uses the default serializer settings; the Replace handling in
                // JsonSettings only matters when reading.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_instance, Formatting.Indented));
            }
            catch (Exception e)
            {
                Logger.Log("Error while saving settings: " + e.Message, Logger.LogType.Error);
            }
        }
    }

    public class ModuleConfig
    {
        /// <summary>
        /// Json.NET writes each tuple as an object with Item1 and Item2.
        /// </summary>
        public List<(LCModule, bool)> EnabledModules = new List<(LCModule, bool)>();
    }

    public class CustomerSettings
    {
        public List<Customer> customers = new List<Customer>();

        /// <summary>
        /// The customer selected in the settings; not stored.
        /// </summary>
        [JsonIgnore]
        public Customer current;
    }

    public class AddressSetSettings
    {
        public List<KasAddressList> addresses = new List<KasAddressList>();

        public KasAddressList? GetAddressSetByID(int id)
        {
            // Returns the first set with that ID, or null; AddressCheck and ResultWindow both
            // handle the null case.
            return addresses.FirstOrDefault(set => set.ID == id);
        }
    }
}
