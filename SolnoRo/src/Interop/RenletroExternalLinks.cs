using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using SolnoRo.Config;

namespace SolnoRo.Interop
{
    /// <summary>
    /// Reads the client version and the web links from the translator's config file
    /// (renletro-acad-tran.toml), where each is a `key = "value"` line.
    /// </summary>
    public static class RenletroExternalLinks
    {
        public static string GetClientVersion()
        {
            return ReadValue("client_version");
        }

        /// <summary>
        /// Only http and https addresses are opened; the shell's start command hands them to the
        /// default browser.
        /// </summary>
        public static bool Open(string key)
        {
            string url = ReadValue(key);
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return false;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /s /c \"start \"\" \"" + url + "\"\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                })?.Dispose();
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        private static string ReadValue(string key)
        {
            try
            {
                string path = RenletroRuntimePathResolver.ResolveConfigPath();
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(path)) return "";
                var pattern = new Regex("^\\s*" + Regex.Escape(key) + "\\s*=\\s*\"(.*)\"\\s*$");
                foreach (string line in File.ReadAllLines(path))
                {
                    Match match = pattern.Match(line);
                    if (match.Success) return match.Groups[1].Value.Trim();
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return "";
        }
    }
}
