using System.Drawing;
using System.Windows.Forms;

namespace SolnoRo.Palette
{
    internal static class RenletroPaletteSettingsTheme
    {
        /// <summary>
        /// Recolours the whole control tree in place, recursing into every child but inputs and
        /// buttons, so nested panels get the same light or dark colours as the root.
        /// </summary>
        public static void Apply(Control root, bool lightTheme)
        {
            if (root == null)
            {
                return;
            }

            root.BackColor = lightTheme ? Color.White : RenletroPaletteTheme.PaletteBackground;
            root.ForeColor = lightTheme ? Color.FromArgb(35, 35, 35) : RenletroPaletteTheme.TextPrimary;
            foreach (Control child in root.Controls)
            {
                var input = child is ComboBox || child is NumericUpDown;
                var button = child is Button;
                child.BackColor = input
                    ? (lightTheme ? Color.White : Color.FromArgb(74, 83, 98))
                    : (lightTheme ? Color.White : RenletroPaletteTheme.PaletteBackground);
                child.ForeColor = lightTheme ? Color.FromArgb(35, 35, 35) : RenletroPaletteTheme.TextPrimary;
                // Buttons overwrite the colours just set above, so they end up with their own
                // secondary-button colours, not the input or background ones.
                if (button)
                {
                    child.BackColor = lightTheme ? Color.FromArgb(245, 245, 245) : RenletroPaletteTheme.SecondaryButtonBackground;
                    child.ForeColor = lightTheme ? Color.FromArgb(35, 35, 35) : RenletroPaletteTheme.SecondaryButtonForeground;
                    var buttonControl = (Button)child;
                    buttonControl.FlatStyle = FlatStyle.Flat;
                    buttonControl.FlatAppearance.BorderColor = lightTheme ? Color.FromArgb(165, 165, 165) : RenletroPaletteTheme.Border;
                }
                // Recursion would colour an input or button again as a plain root, so only other
                // children are recursed into; their children get colours from the same flag.
                if (!input && !button)
                    Apply(child, lightTheme);
            }
        }
    }
}
