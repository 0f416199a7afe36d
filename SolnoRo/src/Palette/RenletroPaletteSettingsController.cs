/*
 * Keeps the palette's settings as one state object, filled at construction from the settings store
 * and the model-info reader, and replaces that object whole on every accepted change. Each setter
 * clones State, changes the copy and hands it to Update, which swaps it in and raises StateChanged
 * with it, so the old object's own fields stay as they were. Apply-mode and translation changes
 * are saved first and return false, leaving State untouched, when saving fails; a catalog is not
 * saved, and null is ignored.
 */
using System;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    /// <summary>
    /// Holds the palette's settings; a change is kept only when settings.json took it.
    /// </summary>
    public sealed class RenletroPaletteSettingsController
    {
        public RenletroPaletteSettingsController()
        {
            State = new RenletroPaletteSettingsState
            {
                Translation = RenletroSettingsStore.LoadTranslation(),
                ApplyMode = RenletroSettingsStore.LoadApplyMode(),
                ModelCatalog = ModelInfoPathResolver.Read()
            };
        }

        public RenletroPaletteSettingsState State { get; private set; }

        public event Action<RenletroPaletteSettingsState> StateChanged;

        public bool SetApplyMode(TranslationApplyMode mode)
        {
            if (!RenletroSettingsStore.SaveApplyMode(mode))
                return false;
            RenletroPaletteSettingsState state = State.Clone();
            state.ApplyMode = mode;
            Update(state);
            return true;
        }

        public bool SetTranslationAndApplyMode(TranslationSettings settings, TranslationApplyMode mode)
        {
            if (!RenletroSettingsStore.SaveTranslationAndApplyMode(settings, mode))
                return false;
            // Read back, so State holds the values as they were normalised and stored.
            RenletroPaletteSettingsState state = State.Clone();
            state.Translation = RenletroSettingsStore.LoadTranslation();
            state.ApplyMode = mode;
            Update(state);
            return true;
        }

        public void SetModelCatalog(TranslatorModelCatalog catalog)
        {
            if (catalog == null)
                return;
            RenletroPaletteSettingsState state = State.Clone();
            state.ModelCatalog = catalog;
            Update(state);
        }

        private void Update(RenletroPaletteSettingsState state)
        {
            // State is set before the event fires, so a handler that reads State instead of its
            // argument already sees the new values.
            State = state;
            StateChanged?.Invoke(state);
        }
    }
}
