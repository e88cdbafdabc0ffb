using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PdfSharp.Fonts;
namespace PriviLin
{
    // Minimaler, stabiler Resolver für TTF-Fonts.
    // Erwartet im fontsDirectory TTF-Dateien mit folgendem Schema (case-insensitive):
    //  - <Family>-Regular.ttf  -> Family#Regular
    //  - <Family>-Bold.ttf     -> Family#Bold
    //  - <Family>-Italic.ttf   -> Family#Italic
    //  - <Family>-BoldItalic.ttf -> Family#BoldItalic
    //  Falls kein "-" oder "_" im filename steht, wird der gesamte Dateiname als Familie behandelt und als Regular gelistet.
    public class StableFontResolver : IFontResolver
    {
        /// <summary>
        /// Family names match case-insensitively, so "arial-Bold.ttf" and "Arial-Regular.ttf" end
        /// up in one family. The inner style keys ignore case as well.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, byte[]>> _families = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Families are kept in the order their first file was enumerated. The first entry is the
        /// fallback family in ResolveTypeface, and that order comes from the file system, not from
        /// the names.
        /// </summary>
        private readonly List<string> _orderedFamilies = new List<string>();

        public StableFontResolver(string fontsDirectory)
        {
            try
            {
                if (string.IsNullOrEmpty(fontsDirectory))
                {
                    // Keine Schriftdateien angegeben -> später wird Standardschrift verwendet.
                    return;
                }

                if (!Directory.Exists(fontsDirectory))
                {
                    // Verzeichnis existiert nicht -> ebenfalls fallback später.
                    return;
                }

                // Only the top level of the folder is searched, not its subfolders.
                foreach (var path in Directory.EnumerateFiles(fontsDirectory, "*.ttf"))
                {
                    try
                    {
                        var name = Path.GetFileNameWithoutExtension(path);
                        if (string.IsNullOrEmpty(name))
                            continue;

                        string family = name;
                        string style = "Regular";
                        // Versuche nach der ersten '-' oder '_' zu teilen (z.B. "Arial-Bold")
                        int idx = name.IndexOf('-');
                        // A hyphen takes priority over an underscore: "Open_Sans-Bold" gives
                        // family "Open_Sans" and style "Bold".
                        if (idx < 0) idx = name.IndexOf('_');
                        // The check is idx > 0, so a name starting with a separator, such as
                        // "-Bold", stays whole as the family with style Regular.
                        if (idx > 0)
                        {
                            family = name.Substring(0, idx);
                            style = name.Substring(idx + 1);
                        }
                        // Normalisiere gängige Styles
                        style = NormalizeStyle(style);

                        var bytes = File.ReadAllBytes(path);
                        if (bytes == null || bytes.Length == 0)
                            continue;

                        if (!_families.TryGetValue(family, out var styles))
                        {
                            styles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                            _families[family] = styles;
                            // A family is recorded only when its first file is seen, so the
                            // ordered list never holds duplicates.
                            _orderedFamilies.Add(family);
                        }
                        // Bereits vorhandene Styles werden nicht überschrieben.
                        if (!styles.ContainsKey(style))
                            styles[style] = bytes;
                    }
                    catch
                    {
                        // Einzelne Dateien ignorieren
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Log("Error while initializing FontResolver: " + e.Message, Logger.LogType.Error);
            }
        }

        private static string NormalizeStyle(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s))
                    return "Regular";

                // Lowercasing lets "BOLD", "Bold" and "bold" all map to the same key.
                s = s.ToLowerInvariant();
                // The combined check must come first, or "BoldItalic" would map to Bold. Matching
                // is by substring, so "SemiBoldItalic" becomes BoldItalic, "ExtraBold" becomes
                // Bold and "LightOblique" becomes Italic.
                if (s.Contains("bold") && s.Contains("italic")) return "BoldItalic";
                if (s.Contains("bold")) return "Bold";
                if (s.Contains("italic") || s.Contains("oblique")) return "Italic";
                // Any other style, for example "light", falls through to title case ("Light").
                // ResolveTypeface never asks for such a key, so these files are reached only
                // through the GetFont fallbacks.
                if (s.Contains("regular") || s == "r") return "Regular";
                // Fallback: TitleCase erster Buchstabe
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s);
            }
            catch (System.Exception e)
            {
                Logger.Log("Error while normalizing style: " + e.Message, Logger.LogType.Error);
            }

            return null;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            try
            {
                // Falls kein Familienname angegeben: nimm die erste verfügbare Familie
                string chosenFamily = null;
                // An unknown or empty family name falls back to the first loaded family rather
                // than to a system font.
                if (!string.IsNullOrEmpty(familyName) && _families.ContainsKey(familyName))
                {
                    chosenFamily = familyName;
                }
                else
                {
                    // Falls spezifische Familie fehlt, nimm die erste in der Ordnung
                    if (_orderedFamilies.Count > 0)
                        chosenFamily = _orderedFamilies[0];
                }

                if (chosenFamily == null)
                {
                    // Es gibt gar keine Fonts -> Standardschrift
                    return new FontResolverInfo("Arial");
                }

                string style = "Regular";
                if (isBold && isItalic) style = "BoldItalic";
                else if (isBold) style = "Bold";
                else if (isItalic) style = "Italic";

                // PdfSharp later passes this face name to GetFont, which splits it at '#'. For
                // example, Arial with bold and italic gives "Arial#BoldItalic".
                return new FontResolverInfo($"{chosenFamily}#{style}");
            }
            catch (System.Exception e)
            {
                Logger.Log("Error while resolving typeface: " + e.Message, Logger.LogType.Error);
            }

            return null;
        }

        public byte[] GetFont(string faceName)
        {
            try
            {
                if (string.IsNullOrEmpty(faceName))
                    return null;

                // Falls "#" im faceName: trenne Familie und Style
                string fam = faceName;
                string style = "Regular";
                // A face name without '#' is looked up as the whole family in Regular style.
                int h = faceName.IndexOf('#');
                if (h >= 0)
                {
                    fam = faceName.Substring(0, h);
                    style = faceName.Substring(h + 1);
                }
                // The style part is normalized again so it matches the keys stored at load time.
                style = NormalizeStyle(style);

                if (_families.TryGetValue(fam, out var styles))
                {
                    if (styles.TryGetValue(style, out var bytes))
                        return bytes;

                    // Fallback-Logik: Regular -> Bold -> Italic -> erste vorhandene
                    if (style != "Regular" && styles.TryGetValue("Regular", out bytes))
                        return bytes;
                    // If the request was Regular and no Regular file exists, Bold is tried next,
                    // so a Regular request can get bold glyphs.
                    if (styles.TryGetValue("Bold", out bytes))
                        return bytes;
                    if (styles.TryGetValue("Italic", out bytes))
                        return bytes;
                    // irgendeine vorhandene datei
                    foreach (var kv in styles)
                        return kv.Value;
                }

                // Without any loaded family, ResolveTypeface names the standard face, which then
                // comes from PDFsharp's own Segoe WP. Any other unknown family returns null.
                if (_families.Count == 0)
                    return PdfSharp.WPFonts.FontDataHelper.SegoeWP;
                return null;
            }
            catch (System.Exception e)
            {
                Logger.Log("Error while getting font: " + e.Message, Logger.LogType.Error);
            }
            return Array.Empty<byte>();
        }
    }
}
