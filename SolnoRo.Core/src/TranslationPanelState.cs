/*
 * Snapshot of a translation job's progress for the panel, filled from the status file; Status
 * starts as "idle", and the counts are nullable so an absent count differs from zero.
 */
namespace SolnoRo.Core
{
    public sealed class TranslationPanelState
    {
        public string Status { get; set; } = "idle";
        public string Message { get; set; } = "";
        public string TaskId { get; set; } = "";
        public string DwgName { get; set; } = "";
        public string DwgDir { get; set; } = "";
        public string Model { get; set; } = "";
        public int? SourceCharCount { get; set; }
        public int? BillableCharCount { get; set; }
        public int? AvailableChars { get; set; }
        public string Error { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string InputPath { get; set; } = "";
        public string OutputPath { get; set; } = "";
    }
}
