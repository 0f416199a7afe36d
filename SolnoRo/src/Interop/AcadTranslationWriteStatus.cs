/*
 * Lists the four outcomes a translation write can report.
 */
namespace SolnoRo.Interop
{
    public enum AcadTranslationWriteStatus
    {
        Written,
        AlreadyApplied,
        DocumentMismatch,
        NoContent
    }
}
