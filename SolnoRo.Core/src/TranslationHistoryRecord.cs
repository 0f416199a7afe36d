/*
 * One history entry as shown to callers; every string defaults to "", and TranslationHistoryReader
 * never fills one with null.
 */
namespace SolnoRo.Core
{
    public sealed class TranslationHistoryRecord
    {
        public bool Ok { get; set; }
        public string CreatedAt { get; set; } = "";
        public string TaskId { get; set; } = "";
        public string DwgName { get; set; } = "";
        public string Model { get; set; } = "";
        public int SourceCharCount { get; set; }
        public int BillableCharCount { get; set; }
        public int TotalGroups { get; set; }
        public string Error { get; set; } = "";
    }
}
