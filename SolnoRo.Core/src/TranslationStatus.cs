/*
 * Polls the translator's JSON status file and turns it into a TranslationPanelState.
 * TranslationStatusReader remembers the last state it parsed, so a missing, unreadable or
 * half-written file returns that state flagged stale instead of clearing the panel.
 * ShouldWarnStale returns true only for four named statuses and is separate from the reader.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolnoRo.Core
{
    /// <summary>
    /// HasValidData is true when State came from the file, on this read or an earlier one;
    /// Diagnostic is set only on the fallback path.
    /// </summary>
    public sealed class TranslationStatusReadResult
    {
        public TranslationPanelState State { get; set; }
        public bool HasValidData { get; set; }
        public bool IsStale { get; set; }
        public string Diagnostic { get; set; } = "";
    }

    public static class TranslationStatusLifetime
    {
        /// <summary>
        /// Case and outer spaces are ignored, e.g. " Analyzing " gives true and "done" false.
        /// </summary>
        public static bool ShouldWarnStale(string status)
        {
            var value = (status ?? "").Trim().ToLowerInvariant();
            return value == "starting"
                || value == "started"
                || value == "analyzing"
                || value == "writing_result";
        }
    }

    public sealed class TranslationStatusReader
    {
        private readonly TimeSpan _staleAfter;
        /// <summary>
        /// Replaced on every successful read and never cleared, so after one good read the fallback
        /// shows the latest good state.
        /// </summary>
        private TranslationPanelState _lastValidState;

        public TranslationStatusReader(TimeSpan staleAfter)
        {
            _staleAfter = staleAfter;
        }

        public TranslationStatusReadResult Read(string path, DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Fallback("状态文件不存在");

            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(TranslationStatusPayload));
                    var payload = (TranslationStatusPayload)serializer.ReadObject(stream);
                    // A payload with a blank status counts as a failed read, so it neither
                    // replaces the remembered state nor reaches ToState.
                    if (payload == null || string.IsNullOrWhiteSpace(payload.Status))
                        throw new SerializationException("status 字段为空");
                    var state = payload.ToState();
                    _lastValidState = state;
                    return new TranslationStatusReadResult
                    {
                        State = state,
                        HasValidData = true,
                        IsStale = IsStale(state.UpdatedAt, now)
                    };
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataContractException)
            {
                // Only these exception kinds fall back; any other escapes to the caller.
                return Fallback("状态文件读取失败: " + ex.Message);
            }
        }

        /// <summary>
        /// With a remembered state it is returned flagged both valid and stale, since nothing fresh
        /// was read; without one a "waiting" placeholder comes back with both flags false.
        /// </summary>
        private TranslationStatusReadResult Fallback(string diagnostic)
        {
            return new TranslationStatusReadResult
            {
                State = _lastValidState ?? new TranslationPanelState { Status = "waiting", Message = "等待翻译任务" },
                HasValidData = _lastValidState != null,
                IsStale = _lastValidState != null,
                Diagnostic = diagnostic
            };
        }

        /// <summary>
        /// Unparsable or empty times count as stale; with staleAfter 30 seconds, an UpdatedAt of
        /// 10:00:00 read at 10:00:45 is 45 seconds old and so stale.
        /// </summary>
        private bool IsStale(string updatedAt, DateTimeOffset now)
        {
            DateTimeOffset parsed;
            return !DateTimeOffset.TryParse(updatedAt, out parsed) || now - parsed > _staleAfter;
        }

        [DataContract]
        private sealed class TranslationStatusPayload
        {
            [DataMember(Name = "status")] public string Status { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
            [DataMember(Name = "task_id")] public string TaskId { get; set; }
            [DataMember(Name = "dwg_name")] public string DwgName { get; set; }
            [DataMember(Name = "dwg_dir")] public string DwgDir { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            /// <summary>
            /// Nullable, so a count missing from the file stays null instead of 0.
            /// </summary>
            [DataMember(Name = "source_char_count")] public int? SourceCharCount { get; set; }
            [DataMember(Name = "billable_char_count")] public int? BillableCharCount { get; set; }
            [DataMember(Name = "available_chars")] public int? AvailableChars { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "updated_at")] public string UpdatedAt { get; set; }
            [DataMember(Name = "input_path")] public string InputPath { get; set; }
            [DataMember(Name = "output_path")] public string OutputPath { get; set; }

            public TranslationPanelState ToState()
            {
                return new TranslationPanelState
                {
                    Status = Status ?? "unknown",
                    Message = Message ?? "",
                    TaskId = TaskId ?? "",
                    DwgName = DwgName ?? "",
                    DwgDir = DwgDir ?? "",
                    Model = Model ?? "",
                    SourceCharCount = SourceCharCount,
                    BillableCharCount = BillableCharCount,
                    AvailableChars = AvailableChars,
                    Error = Error ?? "",
                    UpdatedAt = UpdatedAt ?? "",
                    InputPath = InputPath ?? "",
                    OutputPath = OutputPath ?? ""
                };
            }
        }
    }
}
