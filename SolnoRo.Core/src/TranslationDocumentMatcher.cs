/*
 * Checks whether an open drawing's path belongs to a translation result, comparing file name and
 * folder without regard to case; any part the result leaves blank is not checked.
 */
using System;
using System.IO;

namespace SolnoRo.Core
{
    public static class TranslationDocumentMatcher
    {
        public static bool Matches(string documentPath, string resultDwgName, string resultDwgDir)
        {
            if (string.IsNullOrWhiteSpace(documentPath)) return false;
            // With nothing to compare, any non-blank document path matches.
            if (string.IsNullOrWhiteSpace(resultDwgName) && string.IsNullOrWhiteSpace(resultDwgDir)) return true;

            var path = Path.GetFullPath(documentPath);
            if (!string.IsNullOrWhiteSpace(resultDwgName) &&
                !string.Equals(Path.GetFileName(path), resultDwgName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrWhiteSpace(resultDwgDir)) return true;

            return string.Equals(
                NormalizeDirectory(Path.GetDirectoryName(path) ?? ""),
                NormalizeDirectory(resultDwgDir),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Full path without trailing separators, so "C:\a\b\" and "C:\a\b" compare equal.
        /// </summary>
        private static string NormalizeDirectory(string path)
        {
            return Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
