/*
 * Turns a translation job into a hidden cmd.exe process that runs the translator batch. The
 * request's paths and task id become option pairs, each value quoted, and the batch path plus
 * options are wrapped in one more pair of quotes for cmd /s /c. No output is redirected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SolnoRo.Core
{
    public sealed class TranslationJobRequest
    {
        public string TranslatorBatch { get; set; } = "";
        public string InputPath { get; set; } = "";
        public string TaskId { get; set; } = "";
        public string StatusPath { get; set; } = "";
        public string PaletteStatusPath { get; set; } = "";
    }

    public static class TranslationJobLauncher
    {
        public static ProcessStartInfo BuildStartInfo(TranslationJobRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.TranslatorBatch))
                throw new ArgumentException("TranslatorBatch is required");

            // Option order is fixed; a blank input, task id or status path is still sent, quoted
            // as an empty value.
            var arguments = new List<string>
            {
                "--input", request.InputPath,
                "--task-id", request.TaskId,
                "--status-file", request.StatusPath
            };
            if (!string.IsNullOrWhiteSpace(request.PaletteStatusPath))
            {
                arguments.Add("--palette-status-file");
                arguments.Add(request.PaletteStatusPath);
            }

            return BuildStartInfo(request.TranslatorBatch, arguments);
        }

        /// <summary>
        /// The same call for any arguments of the translator batch.
        /// </summary>
        public static ProcessStartInfo BuildStartInfo(string translatorBatch, IEnumerable<string> arguments)
        {
            var inner = QuoteValue(translatorBatch) + " " + string.Join(" ", QuoteAll(arguments));
            // The working folder is the parent of the batch's folder, e.g. C:\tool\bin\run.bat
            // runs in C:\tool; a batch in a drive root keeps that root, and a bare file name
            // leaves the caller's current folder.
            var batchDir = Path.GetDirectoryName(translatorBatch);
            var workingDirectory = string.IsNullOrWhiteSpace(batchDir)
                ? null
                : Directory.GetParent(batchDir)?.FullName ?? batchDir;

            // /d skips cmd's AutoRun commands, and /s makes cmd strip only the first and last
            // quote, so the inner quoted line survives as built.
            return new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/d /s /c \"" + inner + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                WorkingDirectory = workingDirectory
            };
        }

        public static Process Start(TranslationJobRequest request)
        {
            return Process.Start(BuildStartInfo(request)) ?? throw new InvalidOperationException("无法启动 Python 翻译进程");
        }

        private static IEnumerable<string> QuoteAll(IEnumerable<string> values)
        {
            foreach (var value in values) yield return QuoteValue(value);
        }

        /// <summary>
        /// Doubles embedded quotes, e.g. a"b becomes "a""b"; null becomes an empty quoted value.
        /// </summary>
        private static string QuoteValue(string value)
        {
            return value == null ? "\"\"" : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
