using System;
using System.IO;

namespace PriviLin
{
    public static class PathUtilities
    {
        /// <summary>
        /// Gives a plain local path: a file URI such as "file:///home/a/wiki" becomes "/home/a/wiki".
        /// Other text is returned as it is, and null becomes "".
        /// </summary>
        public static string NormalizeFileSystemPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path ?? "";
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out var uri))
                return uri.LocalPath;
            return path;
        }

        public static string NormalizeFileSystemPath(Uri uri)
        {
            return uri.IsFile ? uri.LocalPath : NormalizeFileSystemPath(uri.OriginalString);
        }

        public static bool HasInvalidFileNameChars(string name)
        {
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
        }
    }
}
