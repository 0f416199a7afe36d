/*
 * Holds the user's translation settings and the one rule for output modes: "translated_only" in
 * any case is kept, and every other value, null included, becomes "bilingual".
 */
using System;

namespace SolnoRo.Core
{
    public sealed class TranslationSettings
    {
        public const string BilingualOutputMode = "bilingual";
        public const string TranslatedOnlyOutputMode = "translated_only";

        public static string NormalizeOutputMode(string value)
        {
            return string.Equals(value, TranslatedOnlyOutputMode, StringComparison.OrdinalIgnoreCase)
                ? TranslatedOnlyOutputMode
                : BilingualOutputMode;
        }
        public string TargetLanguage { get; set; } = "en";
        public double LineSpacingFactor { get; set; } = 0.69;
        public double OriginalTextHeightScale { get; set; } = 0.72;
        public double TranslationTextHeightScale { get; set; } = 0.72;
        public string OutputMode { get; set; } = BilingualOutputMode;

        /// <summary>
        /// Copies every value and normalizes OutputMode, so a clone never carries an unknown mode;
        /// TargetLanguage and the factors are copied unchecked.
        /// </summary>
        public TranslationSettings Clone()
        {
            return new TranslationSettings
            {
                TargetLanguage = TargetLanguage,
                LineSpacingFactor = LineSpacingFactor,
                OriginalTextHeightScale = OriginalTextHeightScale,
                TranslationTextHeightScale = TranslationTextHeightScale,
                OutputMode = NormalizeOutputMode(OutputMode)
            };
        }
    }
}
