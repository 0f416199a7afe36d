using SolnoRo.Core;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteSettingsState
    {
        public TranslationSettings Translation { get; set; } = new TranslationSettings();
        public TranslationApplyMode ApplyMode { get; set; }
        /// <summary>
        /// Null until a catalog has been read; the catalog itself is shared, not copied, by Clone.
        /// </summary>
        public TranslatorModelCatalog ModelCatalog { get; set; }

        public RenletroPaletteSettingsState Clone()
        {
            return new RenletroPaletteSettingsState
            {
                Translation = Translation == null ? new TranslationSettings() : Translation.Clone(),
                ApplyMode = ApplyMode,
                ModelCatalog = ModelCatalog
            };
        }
    }
}
