/*
 * Keeps a dark and a light color palette for WinForms controls, exposes the active palette's slots
 * as static properties, and recolors existing control trees when the theme switches. SetDark swaps
 * the active palette and raises ThemeChanged. The palette being replaced sits in _previousColors
 * only while the handlers run. ApplyTheme(root) does anything only when called from such a
 * handler. It walks the control tree and moves every color equal to a slot of the old palette onto
 * the same slot of the new one. RefreshFromAutoCAD chooses the palette from AutoCAD's COLORTHEME
 * system variable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolnoRo.Palette
{
    internal static class RenletroPaletteTheme
    {
        /// <summary>
        /// Raised by SetDark with a null sender, and only when the dark/light state actually
        /// changes.
        /// </summary>
        public static event EventHandler ThemeChanged;

        /// <summary>
        /// CreateUiFont tries this family first and falls back to the message-box font family.
        /// </summary>
        private const string UiFontFamily = "Microsoft YaHei UI";
        /// <summary>
        /// Accent, AccentBlue, Success and OnSecondary share one value here, and so do
        /// PaletteBackground and Surface. Because the Map methods return the first slot that
        /// matches, a shared value always maps to the earliest slot checked.
        /// </summary>
        private static readonly PaletteColors DarkColors = new PaletteColors
        {
            PaletteBackground = Color.FromArgb(59, 68, 83),
            Surface = Color.FromArgb(59, 68, 83),
            Secondary = Color.FromArgb(0, 85, 44),
            OnSecondary = Color.FromArgb(211, 236, 185),
            Divider = Color.FromArgb(46, 52, 64),
            Border = Color.FromArgb(52, 92, 69),
            TextPrimary = Color.FromArgb(230, 230, 230),
            TextSecondary = Color.FromArgb(180, 180, 180),
            Accent = Color.FromArgb(211, 236, 185),
            AccentBlue = Color.FromArgb(211, 236, 185),
            Success = Color.FromArgb(211, 236, 185),
            Danger = Color.FromArgb(235, 105, 105)
        };
        /// <summary>
        /// Secondary and Accent hold the same values as in DarkColors, so mapping those slots
        /// leaves the color unchanged.
        /// </summary>
        private static readonly PaletteColors LightColors = new PaletteColors
        {
            PaletteBackground = Color.FromArgb(242, 242, 242),
            Surface = Color.FromArgb(255, 255, 255),
            Secondary = Color.FromArgb(0, 85, 44),
            OnSecondary = Color.FromArgb(245, 255, 245),
            Divider = Color.FromArgb(217, 217, 217),
            Border = Color.FromArgb(174, 174, 174),
            TextPrimary = Color.FromArgb(35, 35, 35),
            TextSecondary = Color.FromArgb(95, 95, 95),
            Accent = Color.FromArgb(211, 236, 185),
            AccentBlue = Color.FromArgb(0, 107, 60),
            Success = Color.FromArgb(0, 107, 60),
            Danger = Color.FromArgb(190, 45, 45)
        };
        /// <summary>
        /// Must agree with IsDark's initial value. Otherwise the early return in SetDark would keep
        /// a palette that does not match IsDark.
        /// </summary>
        private static PaletteColors _colors = DarkColors;
        private static PaletteColors _previousColors;

        public static bool IsDark { get; private set; } = true;

        public static Color PaletteBackground => _colors.PaletteBackground;
        public static Color Surface => _colors.Surface;
        public static Color Secondary => _colors.Secondary;
        public static Color OnSecondary => _colors.OnSecondary;
        public static Color Divider => _colors.Divider;
        /// <summary>
        /// Uses the Secondary slot; PaletteColors has no separate raised-surface slot.
        /// </summary>
        public static Color SurfaceRaised => _colors.Secondary;
        public static Color Border => _colors.Border;
        public static Color TextPrimary => _colors.TextPrimary;
        public static Color TextSecondary => _colors.TextSecondary;

        public static Color Accent => _colors.Accent;
        /// <summary>
        /// Near-black in both themes, for text drawn on the light-green Accent.
        /// </summary>
        public static Color OnAccent => Color.FromArgb(25, 25, 25);
        public static Color AccentBlue => _colors.AccentBlue;
        public static Color Success => _colors.Success;
        public static Color Danger => _colors.Danger;

        /// <summary>
        /// The roles swap by theme. In dark mode, primary buttons are light-green Accent with
        /// near-black text. In light mode, they are dark-green Secondary with OnSecondary text.
        /// Secondary buttons and selections take the other pairing.
        /// </summary>
        public static Color PrimaryButtonBackground => IsDark ? Accent : Secondary;
        public static Color PrimaryButtonForeground => IsDark ? OnAccent : OnSecondary;
        public static Color SecondaryButtonBackground => IsDark ? Secondary : Accent;
        public static Color SecondaryButtonForeground => IsDark ? OnSecondary : OnAccent;
        public static Color SelectionBackground => IsDark ? Secondary : Accent;
        public static Color SelectionForeground => IsDark ? OnSecondary : OnAccent;

        public static void RefreshFromAutoCAD()
        {
            try
            {
                // Only a value that converts to 0 selects dark; any other integer selects light.
                object colorTheme = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME");
                SetDark(Convert.ToInt32(colorTheme) == 0);
            }
            catch (Exception)
            {
                // Any failure, whether reading the variable or converting it, falls back to dark.
                SetDark(true);
            }
        }

        public static void SetDark(bool dark)
        {
            // Repeating the current state raises no event, so ApplyTheme stays a no-op outside a
            // real change.
            if (IsDark == dark)
            {
                return;
            }

            // The old palette is captured before the swap, so handlers calling ApplyTheme can map
            // old colors to new ones.
            _previousColors = _colors;
            IsDark = dark;
            _colors = dark ? DarkColors : LightColors;
            try
            {
                ThemeChanged?.Invoke(null, EventArgs.Empty);
            }
            finally
            {
                // Cleared in finally, so a throwing handler still leaves later ApplyTheme calls
                // inert.
                _previousColors = null;
            }
        }

        public static void ApplyTheme(Control root)
        {
            if (root == null || _previousColors == null)
            {
                return;
            }

            ApplyTheme(root, _previousColors);
        }

        /// <summary>
        /// Builds a new Font on every call and assigns it to the control.
        /// </summary>
        public static void StyleRoot(Control control)
        {
            control.BackColor = PaletteBackground;
            control.ForeColor = TextPrimary;
            control.Font = CreateUiFont(9F);
        }

        /// <summary>
        /// If constructing the font throws ArgumentException, a font of the same size and style is
        /// built from the message-box font family.
        /// </summary>
        public static Font CreateUiFont(float size, FontStyle style = FontStyle.Regular)
        {
            try
            {
                return new Font(UiFontFamily, size, style, GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                return new Font(SystemFonts.MessageBoxFont.FontFamily, size, style, GraphicsUnit.Point);
            }
        }

        public static void StyleLabel(Label label, bool secondary = false)
        {
            label.ForeColor = secondary ? TextSecondary : TextPrimary;
            // The background is always Surface, whether or not secondary text is requested.
            label.BackColor = Surface;
            label.UseCompatibleTextRendering = false;
        }

        /// <summary>
        /// The danger flag is applied last. It overrides only the border and text colors, so a
        /// danger button keeps its primary or secondary background.
        /// </summary>
        public static void StyleButton(Button button, bool primary = false, bool danger = false)
        {
            button.AutoSize = false;
            button.FlatStyle = FlatStyle.Flat;
            button.UseCompatibleTextRendering = false;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? PrimaryButtonBackground : Border;
            button.BackColor = primary ? PrimaryButtonBackground : SecondaryButtonBackground;
            button.ForeColor = primary ? PrimaryButtonForeground : SecondaryButtonForeground;
            button.Cursor = Cursors.Hand;
            if (danger)
            {
                button.FlatAppearance.BorderColor = Danger;
                button.ForeColor = Danger;
            }
        }

        public static void StyleList(ListBox list)
        {
            list.BackColor = Surface;
            list.ForeColor = TextPrimary;
            list.BorderStyle = BorderStyle.None;
            list.IntegralHeight = false;
        }

        /// <summary>
        /// Recurses depth-first, parent before children. Buttons and list boxes are restyled by
        /// rule; every other control, including labels, only has colors that match an old slot
        /// remapped.
        /// </summary>
        private static void ApplyTheme(Control control, PaletteColors previous)
        {
            Button button = control as Button;
            ListBox list = control as ListBox;
            if (button != null)
            {
                ApplyButtonTheme(button, previous);
            }
            else if (list != null)
            {
                StyleList(list);
                // Forces a repaint so the list's items are drawn with the new colors.
                list.Invalidate();
            }
            else
            {
                control.BackColor = MapBackground(control.BackColor, previous);
                control.ForeColor = MapForeground(control.ForeColor, previous);
            }

            foreach (Control child in control.Controls)
            {
                ApplyTheme(child, previous);
            }
        }

        private static void ApplyButtonTheme(Button button, PaletteColors previous)
        {
            // A Tag that is not a string gives null here, and the button takes the mapping path
            // below.
            string role = button.Tag as string;
            bool primary = string.Equals(role, "translate_net", StringComparison.Ordinal);
            bool secondary = string.Equals(role, "model", StringComparison.Ordinal) ||
                string.Equals(role, "details", StringComparison.Ordinal) ||
                string.Equals(role, "login", StringComparison.Ordinal) ||
                string.Equals(role, "settings", StringComparison.Ordinal);

            if (primary)
            {
                StyleButton(button, true);
            }
            else if (secondary)
            {
                StyleButton(button);
                if (string.Equals(role, "details", StringComparison.Ordinal) ||
                    string.Equals(role, "login", StringComparison.Ordinal))
                {
                    button.ForeColor = SecondaryButtonForeground;
                }
            }
            else
            {
                // Buttons with an unknown or missing role keep their own styling; only colors
                // matching an old slot are moved.
                button.BackColor = MapBackground(button.BackColor, previous);
                button.ForeColor = MapForeground(button.ForeColor, previous);
                button.FlatAppearance.BorderColor = MapBorder(button.FlatAppearance.BorderColor, previous);
            }
        }

        /// <summary>
        /// Checks slots in a fixed order and returns the first match. Going dark to light,
        /// (59,68,83) matches PaletteBackground before Surface and becomes (242,242,242). Going
        /// light to dark, Surface (255,255,255) becomes (59,68,83). Color equality also compares
        /// known-color and name state, so Color.White does not match FromArgb(255,255,255).
        /// </summary>
        private static Color MapBackground(Color color, PaletteColors previous)
        {
            if (color == previous.PaletteBackground)
            {
                return PaletteBackground;
            }
            if (color == previous.Surface)
            {
                return Surface;
            }
            if (color == previous.Secondary)
            {
                return Secondary;
            }
            if (color == previous.Divider)
            {
                return Divider;
            }
            if (color == previous.Accent)
            {
                return Accent;
            }
            return color;
        }

        /// <summary>
        /// Going light to dark, text (35,35,35) becomes (230,230,230). OnSecondary and OnAccent are
        /// not checked, so those text colors stay as they are.
        /// </summary>
        private static Color MapForeground(Color color, PaletteColors previous)
        {
            if (color == previous.TextPrimary)
            {
                return TextPrimary;
            }
            if (color == previous.TextSecondary)
            {
                return TextSecondary;
            }
            if (color == previous.Accent)
            {
                return Accent;
            }
            if (color == previous.Danger)
            {
                return Danger;
            }
            return color;
        }

        /// <summary>
        /// Only three slots are checked; any other border color is returned unchanged.
        /// </summary>
        private static Color MapBorder(Color color, PaletteColors previous)
        {
            if (color == previous.Border)
            {
                return Border;
            }
            if (color == previous.Accent)
            {
                return Accent;
            }
            if (color == previous.Danger)
            {
                return Danger;
            }
            return color;
        }

        /// <summary>
        /// The two static palette instances are built with object initializers and are only read
        /// afterwards.
        /// </summary>
        private sealed class PaletteColors
        {
            public Color PaletteBackground { get; set; }
            public Color Surface { get; set; }
            public Color Secondary { get; set; }
            public Color OnSecondary { get; set; }
            public Color Divider { get; set; }
            public Color Border { get; set; }
            public Color TextPrimary { get; set; }
            public Color TextSecondary { get; set; }
            public Color Accent { get; set; }
            public Color AccentBlue { get; set; }
            public Color Success { get; set; }
            public Color Danger { get; set; }
        }
    }
}
