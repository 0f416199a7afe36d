/*
 * Loads history entries from a JSON-lines file, one object per line, turning each through a
 * private data contract into a TranslationHistoryRecord with no null strings. Blank or unreadable
 * lines are skipped, and an I/O or access error ends reading early. The list comes back in reverse
 * file order, cut to maxRecords.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SolnoRo.Core
{
    public static class TranslationHistoryReader
    {
        public static IReadOnlyList<TranslationHistoryRecord> Read(string path, int maxRecords)
        {
            var records = new List<TranslationHistoryRecord>();
            // A blank path, a cap of zero or less, or a missing file give an empty list.
            if (string.IsNullOrWhiteSpace(path) || maxRecords <= 0 || !File.Exists(path)) return records;
            try
            {
                // ReadLines streams the file, so lines parsed before an error are kept.
                foreach (var line in File.ReadLines(path, Encoding.UTF8))
                {
                    var record = Parse(line);
                    if (record != null) records.Add(record);
                }
            }
            catch (IOException)
            {
                // What was read before the error is still returned, newest first and capped.
            }
            catch (UnauthorizedAccessException)
            {
                // As for an I/O error.
            }

            records.Reverse();
            // Example: ten lines with maxRecords 3 return lines ten, nine and eight.
            if (records.Count > maxRecords) records.RemoveRange(maxRecords, records.Count - maxRecords);
            return records;
        }

        /// <summary>
        /// Returns null for a blank line, malformed JSON or a literal null, so Read drops the line
        /// instead of failing.
        /// </summary>
        private static TranslationHistoryRecord Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(line)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(TranslationHistoryPayload));
                    var payload = (TranslationHistoryPayload)serializer.ReadObject(stream);
                    return payload?.ToRecord();
                }
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Wire shape of one history line; an absent key leaves its string null, its count 0 and Ok
        /// false until ToRecord replaces null strings with "".
        /// </summary>
        [DataContract]
        private sealed class TranslationHistoryPayload
        {
            [DataMember(Name = "ok")] public bool Ok { get; set; }
            [DataMember(Name = "created_at")] public string CreatedAt { get; set; }
            [DataMember(Name = "task_id")] public string TaskId { get; set; }
            [DataMember(Name = "dwg_name")] public string DwgName { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "source_char_count")] public int SourceCharCount { get; set; }
            [DataMember(Name = "billable_char_count")] public int BillableCharCount { get; set; }
            [DataMember(Name = "total_groups")] public int TotalGroups { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }

            public TranslationHistoryRecord ToRecord()
            {
                return new TranslationHistoryRecord
                {
                    Ok = Ok,
                    CreatedAt = CreatedAt ?? "",
                    TaskId = TaskId ?? "",
                    DwgName = DwgName ?? "",
                    Model = Model ?? "",
                    SourceCharCount = SourceCharCount,
                    BillableCharCount = BillableCharCount,
                    TotalGroups = TotalGroups,
                    Error = Error ?? ""
                };
            }
        }
    }
}
