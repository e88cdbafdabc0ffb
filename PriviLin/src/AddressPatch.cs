/*
 * Loads a customer's column mapping from a JSON file and renders it as text. There are 24 field
 * pairs, one for each KasPerson field except id. Import turns the URI into a local path and
 * deserializes it, and any read or parse exception reaches the caller. ToString finds the mapped
 * pairs by reflection, relying only on the has_X / X_is naming.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PriviLin
{
    /// <summary>
    /// A customer's column mapping for imports: where has_X is set, field X is read from the
    /// column headed X_is. Stored as JSON in an .adpac file.
    /// </summary>
    public class AddressPatch
    {
        /// <summary>
        /// Every has_X needs a matching X_is, because ToString builds the second name by stripping
        /// "has_" and appending "_is". A has_ without its partner makes GetProperty return null,
        /// and the GetValue call that follows throws.
        /// </summary>
        public bool has_refsid { get; set; }
        public string? refsid_is { get; set; }
        public bool has_anrede { get; set; }
        public string? anrede_is { get; set; }
        public bool has_titel { get; set; }
        public string? titel_is { get; set; }
        public bool has_vorname { get; set; }
        public string? vorname_is { get; set; }
        public bool has_adel { get; set; }
        public string? adel_is { get; set; }
        public bool has_name { get; set; }
        public string? name_is { get; set; }
        public bool has_namezus { get; set; }
        public string? namezus_is { get; set; }
        public bool has_anredzus { get; set; }
        public string? anredzus_is { get; set; }
        public bool has_strasse { get; set; }
        public string? strasse_is { get; set; }
        public bool has_strasse2 { get; set; }
        public string? strasse2_is { get; set; }
        public bool has_plz { get; set; }
        public string? plz_is { get; set; }
        public bool has_ort { get; set; }
        public string? ort_is { get; set; }
        public bool has_land { get; set; }
        public string? land_is { get; set; }
        public bool has_pplz { get; set; }
        public string? pplz_is { get; set; }
        public bool has_postfach { get; set; }
        public string? postfach_is { get; set; }
        public bool has_name1 { get; set; }
        public string? name1_is { get; set; }
        public bool has_name2 { get; set; }
        public string? name2_is { get; set; }
        public bool has_name3 { get; set; }
        public string? name3_is { get; set; }
        public bool has_name4 { get; set; }
        public string? name4_is { get; set; }
        public bool has_name5 { get; set; }
        public string? name5_is { get; set; }
        public bool has_funktion { get; set; }
        public string? funktion_is { get; set; }
        public bool has_funktion2 { get; set; }
        public string? funktion2_is { get; set; }
        public bool has_abteilung { get; set; }
        public string? abteilung_is { get; set; }
        public bool has_funktionad { get; set; }
        public string? funktionad_is { get; set; }

        public static AddressPatch Import(Uri path)
        {
            // NormalizeFileSystemPath turns a file URI into a local path, so the path can come
            // from a file picker.
            return JsonConvert.DeserializeObject<AddressPatch>(File.ReadAllText(PathUtilities.NormalizeFileSystemPath(path)))!;
        }

        /// <summary>
        /// One line per mapped field, e.g. "plz ← Postleitzahl".
        /// </summary>
        public override string ToString()
        {
            // Only pairs whose flag is true are listed, joined by "\n" with no trailing newline.
            // For example, has_plz true with plz_is "Postleitzahl" gives "plz ← Postleitzahl". A
            // mapped field whose _is is null prints nothing after the arrow, and a mapping with no
            // flags set gives "".
            return string.Join("\n", GetType().GetProperties()
                .Where(p => p.Name.StartsWith("has_") && (bool)p.GetValue(this)!)
                .Select(p => p.Name.Substring(4) + " ← " + GetType().GetProperty(p.Name.Substring(4) + "_is")!.GetValue(this)));
        }
    }
}
