/*
 * Holds the per-task translation options and where results are applied. Clone copies the nested
 * settings through their own Clone and puts in fresh defaults when Translation is null.
 */
namespace SolnoRo.Core
{
    public enum TranslationApplyMode
    {
        OriginalLocation = 0,
        UserLocation = 1
    }

    public sealed class TranslationTaskSettings
    {
        public TranslationSettings Translation { get; set; } = new TranslationSettings();
        public TranslationApplyMode ApplyMode { get; set; }

        public TranslationTaskSettings Clone()
        {
            return new TranslationTaskSettings
            {
                Translation = Translation == null ? new TranslationSettings() : Translation.Clone(),
                ApplyMode = ApplyMode
            };
        }
    }
}
