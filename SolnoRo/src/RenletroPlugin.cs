/*
 * Connects the host to the palette: Initialize and Terminate, which the host calls on load and
 * unload, hand over to the static RenletroPaletteHost, and each command method forwards to one of
 * its static calls. The methods keep no instance state, so it does not matter whether the host
 * runs a command on a fresh instance or on the loaded one.
 */
using Autodesk.AutoCAD.Runtime;
using SolnoRo.Palette;

namespace SolnoRo
{
    /// <summary>
    /// The plug-in's entry, which the host creates on load, and its commands.
    /// </summary>
    public sealed class RenletroPlugin : IExtensionApplication
    {
        public void Initialize()
        {
            RenletroPaletteHost.Initialize();
        }

        public void Terminate()
        {
            RenletroPaletteHost.Dispose();
        }

        [CommandMethod("RENLETRO_PALETTE")]
        public void ShowPalette()
        {
            RenletroPaletteHost.ReShow();
        }

        [CommandMethod("RENLETRO_PALETTE_TOGGLE")]
        public void TogglePalette()
        {
            RenletroPaletteHost.Toggle();
        }

        [CommandMethod("RENLETRO_PALETTE_HIDE")]
        public void HidePalette()
        {
            RenletroPaletteHost.Hide();
        }

        [CommandMethod("RENLETRO_TRANSLATE")]
        public void Translate()
        {
            RenletroPaletteHost.StartNetTranslation();
        }

        [CommandMethod("RENLETRO_TR_APPLY")]
        public void ApplyLatest()
        {
            RenletroPaletteHost.ApplyLatest();
        }
    }
}
