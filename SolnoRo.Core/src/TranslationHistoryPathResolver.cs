/*
 * Finds a drawing's history log: the absolute path is made full and lowercased, hashed with SHA-1
 * over its UTF-8 bytes, and the first 16 hex digits name a folder under the translator root's
 * "dist-run-log", so paths differing only in case share one log.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolnoRo.Core
{
    public static class TranslationHistoryPathResolver
    {
        public static string Resolve(string documentName, string translatorRoot)
        {
            if (string.IsNullOrWhiteSpace(documentName) || string.IsNullOrWhiteSpace(translatorRoot)) return "";
            // Relative names give "" rather than a path tied to the current folder.
            if (!Path.IsPathRooted(documentName)) return "";

            var normalized = Path.GetFullPath(documentName).ToLowerInvariant();
            using (var sha1 = SHA1.Create())
            {
                var hash = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(normalized)))
                    .Replace("-", "")
                    .ToLowerInvariant()
                    .Substring(0, 16);
                return Path.Combine(translatorRoot, "dist-run-log", hash, "history.jsonl");
            }
        }
    }
}
