/*
 * Shows a caption beside one checkbox and reports the user's choice of translation apply mode
 * through ApplyModeChanged. The constructor builds a two-column table, hooks the checkbox handler,
 * then sets the starting mode. A host pushes a mode in with SetApplyMode, while the shared
 * _updating flag keeps that write from being echoed back as an event. OnCheckedChanged turns real
 * user clicks into an OriginalLocation or UserLocation event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteApplyModeView : UserControl
    {
        private readonly CheckBox _autoOriginalCheckBox;
        /// <summary>
        /// True only while SetApplyMode writes Checked; OnCheckedChanged reads it to tell
        /// programmatic changes from user clicks.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Raised only for changes not made through SetApplyMode, with the mode the checkbox now
        /// stands for.
        /// </summary>
        public event Action<TranslationApplyMode> ApplyModeChanged;

        public RenletroPaletteApplyModeView()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = RenletroPaletteTheme.CreateUiFont(9F);
            BackColor = RenletroPaletteTheme.Surface;
            Dock = DockStyle.Fill;
            Padding = new Padding(8, 4, 8, 4);

            _autoOriginalCheckBox = new CheckBox
            {
                AutoSize = true,
                BackColor = RenletroPaletteTheme.Surface,
                Dock = DockStyle.Fill,
                Font = RenletroPaletteTheme.CreateUiFont(9F),
                ForeColor = RenletroPaletteTheme.TextPrimary,
                UseCompatibleTextRendering = false,
                Text = "自动原位翻译",
                TextAlign = ContentAlignment.MiddleLeft,
                UseVisualStyleBackColor = false
            };
            // The handler is attached before the initial SetApplyMode call, so that call relies on
            // the _updating guard to stay silent.
            _autoOriginalCheckBox.CheckedChanged += OnCheckedChanged;

            Controls.Add(CreateLayout());
            // The box starts checked, and the update guard in SetApplyMode means construction
            // never raises ApplyModeChanged.
            SetApplyMode(TranslationApplyMode.OriginalLocation);
        }

        /// <summary>
        /// Setting Checked here fires CheckedChanged synchronously; the _updating flag stops that
        /// from being reported back as a user change.
        /// </summary>
        public void SetApplyMode(TranslationApplyMode mode)
        {
            _updating = true;
            try
            {
                // Any mode other than OriginalLocation leaves the box unchecked.
                _autoOriginalCheckBox.Checked = mode == TranslationApplyMode.OriginalLocation;
            }
            finally
            {
                // Reset in finally so that, even if a CheckedChanged handler throws, later user
                // clicks are still reported.
                _updating = false;
            }
        }

        private TableLayoutPanel CreateLayout()
        {
            // The caption takes the left 42% column and the checkbox the right 58%, both in the
            // single row.
            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = RenletroPaletteTheme.Surface,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 42F),
                    new ColumnStyle(SizeType.Percent, 58F)
                }
            };

            layout.Controls.Add(CreateCaption("翻译结果应用"), 0, 0);
            layout.Controls.Add(_autoOriginalCheckBox, 1, 0);
            return layout;
        }

        private Label CreateCaption(string text)
        {
            // Inside this initializer, Font.Height reads the view's own font, not the bold label
            // font, so the minimum height is the view's line height plus 4 pixels.
            var label = new Label
            {
                AutoSize = false,
                BackColor = RenletroPaletteTheme.Surface,
                Dock = DockStyle.Fill,
                Font = RenletroPaletteTheme.CreateUiFont(9F, FontStyle.Bold),
                MinimumSize = new Size(0, Font.Height + 4),
                Padding = new Padding(0, 1, 0, 0),
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Applied after the initializer, so where StyleLabel sets the same properties its
            // values win.
            RenletroPaletteTheme.StyleLabel(label, true);
            return label;
        }

        private void OnCheckedChanged(object sender, EventArgs args)
        {
            if (_updating)
            {
                return;
            }
            // Only two modes come out of the checkbox: checked means OriginalLocation, unchecked
            // means UserLocation.
            ApplyModeChanged?.Invoke(_autoOriginalCheckBox.Checked ? TranslationApplyMode.OriginalLocation : TranslationApplyMode.UserLocation);
        }
    }
}
