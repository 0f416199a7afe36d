/*
 * Writes a JSON status file that marks a background translation task as starting. It creates the
 * parent directory first, then writes a fixed "starting" status and message with the task id,
 * drawing name, directory and a round-trip local timestamp. Null arguments are written as empty
 * strings.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolnoRo.Core
{
    public static class TranslationStatusWriter
    {
        public static void WriteStarting(string path, string taskId, string dwgName, string dwgDir)
        {
            string parent = Path.GetDirectoryName(path);
            // GetDirectoryName gives null or empty for a bare file name or a root, so directory
            // creation is skipped in that case.
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
            var payload = new StartingStatusPayload
            {
                Status = "starting",
                Message = "正在准备后台翻译任务",
                TaskId = taskId ?? "",
                DwgName = dwgName ?? "",
                DwgDir = dwgDir ?? "",
                UpdatedAt = DateTimeOffset.Now.ToString("o")
            };
            // File.Create truncates an existing file, so each call replaces the previous status
            // instead of appending to it.
            using (FileStream stream = File.Create(path))
            {
                new DataContractJsonSerializer(typeof(StartingStatusPayload)).WriteObject(stream, payload);
            }
        }

        /// <summary>
        /// The Order values fix the key sequence in the written JSON, and the Name values give the
        /// snake_case keys.
        /// </summary>
        [DataContract]
        sealed class StartingStatusPayload
        {
            [DataMember(Name = "status", Order = 1)]
            public string Status { get; set; }
            [DataMember(Name = "message", Order = 2)]
            public string Message { get; set; }
            [DataMember(Name = "task_id", Order = 3)]
            public string TaskId { get; set; }
            [DataMember(Name = "dwg_name", Order = 4)]
            public string DwgName { get; set; }
            [DataMember(Name = "dwg_dir", Order = 5)]
            public string DwgDir { get; set; }
            [DataMember(Name = "updated_at", Order = 6)]
            public string UpdatedAt { get; set; }
        }
    }
}
