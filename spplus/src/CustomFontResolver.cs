/*
 * Supplies PdfSharp with font data by pointing every requested family at Cantarell TrueType files
 * in a font directory found when the resolver is constructed. ResolveTypeface picks the file by
 * the bold and italic flags and returns its full path as the face name. PdfSharp hands that face
 * name back to GetFont, which reads the bytes. The directory is kept in a static field, so each
 * new instance overwrites it for all instances.
 */
using System;
using System.IO;
using PdfSharp.Fonts;

namespace spplus
{
    public class CustomFontResolver : IFontResolver
    {
        private static string _fontPath;

        public CustomFontResolver()
        {
            // Get the base directory of the application
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Search for 'res/fonts' in multiple locations
            string[] possiblePaths = new[]
            {
                Path.Combine(appDirectory, "res", "fonts"),
                Path.Combine(appDirectory, "fonts"),
                Path.Combine(Directory.GetCurrentDirectory(), "res", "fonts"),
                Path.Combine(Directory.GetCurrentDirectory(), "fonts")
            };

            // Paths are tried in order and the first existing one wins, so the application
            // directory is preferred over the working directory.
            foreach (var path in possiblePaths)
            {
                if (Directory.Exists(path))
                {
                    _fontPath = path;
                    break;
                }
            }

            // Throws only if no search path matched and no earlier instance had already set the
            // static path.
            if (_fontPath == null)
                throw new DirectoryNotFoundException($"Font directory not found. Searched: {string.Join(", ", possiblePaths)}");
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Map every family to the Cantarell font files
            string fontFile;
            // Both branches choose the same way; for example, isBold true with isItalic false
            // gives Cantarell-Bold.ttf whatever the family name.
            if (familyName == "Cantarell")
            {
                fontFile = isBold
                    ? isItalic ? "Cantarell-BoldItalic.ttf" : "Cantarell-Bold.ttf"
                    : isItalic ? "Cantarell-Italic.ttf" : "Cantarell-Regular.ttf";
            }
            else
            {
                fontFile = isBold
                    ? isItalic ? "Cantarell-BoldItalic.ttf" : "Cantarell-Bold.ttf"
                    : isItalic ? "Cantarell-Italic.ttf" : "Cantarell-Regular.ttf";
            }

            // Construct full path
            string fontPath = Path.Combine(_fontPath, fontFile);

            // Check if the font file exists
            if (!File.Exists(fontPath))
                throw new FileNotFoundException($"Font file not found: {fontPath}");

            // Return FontResolverInfo with file path
            return new FontResolverInfo(fontPath);
        }

        /// <summary>
        /// faceName is the full path built in ResolveTypeface; a missing file yields null rather
        /// than an exception.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            if (File.Exists(faceName))
                return File.ReadAllBytes(faceName);
            return null;
        }
    }
}
