/*
 * Builds a modal settings form that edits the translation model, target language, output mode,
 * three spacing and text-height factors, and the apply mode held by a
 * RenletroPaletteSettingsController. The form starts from a clone of the controller state.
 * Clicking save stages every value in pending fields. If the model selector has uncommitted
 * changes, the form waits for that view's ModelChanged or ModelCommitFailed event before handing
 * the staged values to the controller and closing with OK. Controller state changes, theme
 * changes, model status text and DPI changes flow back into the controls, marshalled onto the UI
 * thread where needed. Sizes are given in 96-DPI units and rescaled after the form is shown and on
 * each DPI change, and the first layout shrinks the window to fit its content and the screen's
 * working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolnoRo.Core;
using SolnoRo.Interop;

namespace SolnoRo.Palette
{
    /// <summary>
    /// Owns the language icon cache and the handlers it subscribes on the controller and on the
    /// theme; the FormClosed handlers registered in the constructor remove both subscriptions and
    /// dispose the cached icons.
    /// </summary>
    public sealed class RenletroPaletteSettingsDialog : Form
    {
        /// <summary>
        /// Constants ending in 96 are logical pixels at 96 DPI, scaled through
        /// RenletroPaletteDpi.ScaleAtDpi before use.
        /// </summary>
        private const int LanguageItemHeight96 = 40;
        /// <summary>
        /// Number of rows the language drop-down shows before scrolling. ApplyOwnerDrawMetrics
        /// multiplies it by the scaled item height, so with an item height of 40 the list is 280
        /// pixels tall plus a small scaled border allowance.
        /// </summary>
        private const int LanguageVisibleItems = 7;
        /// <summary>
        /// Client width and height used until ApplyInitialCompactSize measures the content; the
        /// height is also its fallback when the measured height comes out as zero or less.
        /// </summary>
        private const int DefaultWidth96 = 360;
        private const int FallbackHeight96 = 370;
        /// <summary>
        /// Used both as the dialog's minimum client width and as the output-mode selector's maximum
        /// width.
        /// </summary>
        private const int MinimumWidth96 = 240;
        private const int MinimumHeight96 = 320;
        private const int SaveButtonWidth96 = 88;
        private const int CancelButtonWidth96 = 72;
        private const int ActionButtonHeight96 = 36;
        /// <summary>
        /// Space kept between the two action buttons, applied as the cancel button's right margin.
        /// </summary>
        private const int ActionButtonGap96 = 6;

        /// <summary>
        /// Releases the HICON that Bitmap.GetHicon allocates in LoadDialogIcon; Icon.FromHandle
        /// does not take ownership of such a handle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        private readonly RenletroPaletteSettingsController _settingsController;
        /// <summary>
        /// Snapshot taken at construction that seeds the controls and the model view; saving reads
        /// the controller's live state instead.
        /// </summary>
        private readonly RenletroPaletteSettingsState _initialState;
        private readonly RenletroPaletteModelSelectorView _modelView;

        private Control _settingsPanel;
        private readonly ComboBox _targetLanguage;
        private readonly Panel _targetLanguageHost;
        private readonly NumericUpDown _lineSpacingFactor;
        private readonly NumericUpDown _originalTextHeightScale;
        private readonly NumericUpDown _translationTextHeightScale;
        private readonly ComboBox _outputMode;
        private readonly CheckBox _autoOriginal;
        /// <summary>
        /// Cached language icons keyed by trimmed language code plus "@" and the icon size,
        /// compared case-insensitively, so codes that differ only in case share an entry.
        /// </summary>
        private readonly Dictionary<string, Image> _languageIcons =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        private TableLayoutPanel _rootLayout;
        private TableLayoutPanel _contentLayout;
        private FlowLayoutPanel _buttonBar;
        private Label _modelStatusLabel;
        private Button _saveButton;
        private Button _cancelButton;
        /// <summary>
        /// Values staged by SaveSettings. They stay non-null from a save click until the controller
        /// accepts them, which lets CommitPendingSettings run later from the model commit callback.
        /// </summary>
        private TranslationSettings _pendingTranslationSettings;
        private TranslationApplyMode _pendingApplyMode;
        /// <summary>
        /// True only while a model commit started by SaveSettings is in flight; it tells
        /// OnModelChanged to finish the save.
        /// </summary>
        private bool _waitingForModelCommit;
        /// <summary>
        /// Guards ApplyInitialCompactSize so the fitted size is applied once and later resizes by
        /// the user are kept.
        /// </summary>
        private bool _initialSizeApplied;

        public RenletroPaletteSettingsDialog(
            RenletroModelService modelService,
            RenletroPaletteSettingsController settingsController)
        {
            _settingsController = settingsController ??
                throw new ArgumentNullException("settingsController");
            // Cloned so later changes to the controller's state do not alter the values the
            // controls were built from.
            _initialState = settingsController.State.Clone();
            Text = "设置";
            Icon = LoadDialogIcon();
            BackColor = Color.White;
            ForeColor = Color.FromArgb(35, 35, 35);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            // DPI auto-scaling from a 96-DPI base lets WinForms scale the sizes set here in 96-DPI
            // units; the owner-drawn and button metrics are rescaled separately after the form is
            // shown.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(DefaultWidth96, FallbackHeight96);
            MinimumSize = new Size(MinimumWidth96, MinimumHeight96);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // Double buffering cuts flicker when the form repaints during the relayouts done on
            // show and on DPI changes.
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint,
                true);
            UpdateStyles();

            // The model view's events are wired before anything can commit: ModelChanged both
            // updates the controller and completes a pending save, and ModelCommitFailed unblocks
            // the buttons.
            _modelView = new RenletroPaletteModelSelectorView(
                modelService,
                _initialState.ModelCatalog);
            _modelView.ModelChanged += OnModelChanged;
            _modelView.ModelCommitFailed += OnModelCommitFailed;
            _modelView.StatusChanged += OnModelStatusChanged;

            // A missing translation section falls back to default settings so every control still
            // gets a value.
            var translation = _initialState.Translation ?? new TranslationSettings();
            _targetLanguage = CreateLanguageSelector(translation.TargetLanguage);
            _targetLanguageHost = CreateLanguageSelectorHost(_targetLanguage);
            // All three factors share the 0.1 to 3.0 range, and CreateNumber clamps stored values
            // into it.
            _lineSpacingFactor = CreateNumber(
                translation.LineSpacingFactor,
                0.1M,
                3.0M);
            _originalTextHeightScale = CreateNumber(
                translation.OriginalTextHeightScale,
                0.1M,
                3.0M);
            _translationTextHeightScale = CreateNumber(
                translation.TranslationTextHeightScale,
                0.1M,
                3.0M);
            _outputMode = CreateOutputModeSelector(translation.OutputMode);
            _autoOriginal = new CheckBox
            {
                AutoSize = true,
                Text = "自动原位翻译",
                Checked = _initialState.ApplyMode ==
                    TranslationApplyMode.OriginalLocation
            };

            // Tab order runs down the fields from the model selector to the check box; the save
            // and cancel buttons take 7 and 8 in CreateButtonBar.
            _modelView.TabIndex = 0;
            _targetLanguage.TabIndex = 1;
            _outputMode.TabIndex = 2;
            _lineSpacingFactor.TabIndex = 3;
            _originalTextHeightScale.TabIndex = 4;
            _translationTextHeightScale.TabIndex = 5;
            _autoOriginal.TabIndex = 6;

            Controls.Add(CreateRootLayout());
            // The theme is applied after the layout exists because ApplyDialogTheme styles
            // _rootLayout and the buttons created inside it.
            ApplyDialogTheme();
            _settingsController.StateChanged += OnSettingsStateChanged;
            // ThemeChanged is reached through the type name, so it is a static event. The
            // FormClosed handler below removes this subscription; without it the event would keep
            // the closed dialog referenced.
            RenletroPaletteTheme.ThemeChanged += OnThemeChanged;
            FormClosed += delegate
            {
                _settingsController.StateChanged -= OnSettingsStateChanged;
            };
            FormClosed += delegate { RenletroPaletteTheme.ThemeChanged -= OnThemeChanged; };
            // Icons are disposed on close because the dialog disposes every image it cached.
            FormClosed += delegate { DisposeLanguageIcons(); };
            // Mono's WinForms has no DpiChanged, and the method that names it fails to compile there.
            try { SubscribeDpiChanged(); } catch (TypeLoadException) { }
            // Metrics are applied from a BeginInvoke posted in Shown so they run after the first
            // show completes. By then the combo box has a handle (ApplyOwnerDrawMetrics returns
            // early without one) and the real DPI is known. The compact size comes last because it
            // measures the preferred sizes those steps produce, and the IsDisposed check covers a
            // form closed before the posted call runs.
            Shown += delegate
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed) return;
                    _modelView.UpdateDpi();
                    ApplyOwnerDrawMetrics();
                    ApplyActionButtonMetrics();
                    _contentLayout?.PerformLayout();
                    _rootLayout?.PerformLayout();
                    PerformLayout();
                    ApplyInitialCompactSize();
                }));
            };
        }

        /// <summary>
        /// Returns null when the assembly directory is blank or the image file is absent, leaving
        /// the form without a custom icon; otherwise it scales the image into a 32 by 32 bitmap and
        /// converts that to an Icon.
        /// </summary>
        private static Icon LoadDialogIcon()
        {
            var assemblyDirectory = Path.GetDirectoryName(
                typeof(RenletroPaletteSettingsDialog).Assembly.Location);
            // An empty path fails File.Exists, so a blank directory takes the same null path as a
            // missing file.
            var path = string.IsNullOrWhiteSpace(assemblyDirectory) ? ""
                : Path.Combine(assemblyDirectory, "Assets", "renletro_translator.png");
            if (!File.Exists(path)) return null;

            using (var source = new Bitmap(path))
            using (var icon = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(icon))
            {
                // The bitmap is cleared to transparent first so areas the source does not cover
                // stay see-through; the source is then stretched to fill the full 32 by 32
                // rectangle whatever its aspect ratio.
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.DrawImage(source, new Rectangle(
                    0,
                    0,
                    icon.Width,
                    icon.Height));

                // GetHicon allocates an unmanaged icon handle. The clone, not the FromHandle
                // wrapper, is returned because the finally block destroys the handle that wrapper
                // refers to.
                var handle = icon.GetHicon();
                try
                {
                    using (var managedIcon = Icon.FromHandle(handle))
                    {
                        return (Icon)managedIcon.Clone();
                    }
                }
                finally { DestroyIcon(handle); }
            }
        }

        /// <summary>
        /// Two rows: the scrollable settings area takes all spare height, and the button bar row
        /// sizes to its content and stays at the bottom.
        /// </summary>
        private Control CreateRootLayout()
        {
            _rootLayout = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                RowCount = 2
            };
            _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _settingsPanel = CreateTranslationPanel();
            _rootLayout.Controls.Add(_settingsPanel, 0, 0);
            _rootLayout.Controls.Add(CreateButtonBar(), 0, 1);
            return _rootLayout;
        }

        /// <summary>
        /// Lays out an 11-row, two-column grid. Section headings at rows 0, 4 and 8 span both
        /// columns, rows 1 to 7 pair a caption with a field, and rows 9 and 10 hold the check box
        /// and its note across both columns. Every row auto-sizes and the grid grows and shrinks
        /// with its content, which ApplyInitialCompactSize reads through PreferredSize.
        /// </summary>
        private Control CreateTranslationPanel()
        {
            var root = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 8, 4, 8),
                RowCount = 11
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (var i = 0; i < root.RowCount; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            AddSection(root, "翻译设置", 0);
            AddRow(root, "翻译模型", _modelView, 1);
            AddRow(root, "输出语言", _targetLanguageHost, 2);
            AddRow(root, "输出模式", _outputMode, 3);

            AddSection(root, "排版设置", 4);
            AddRow(root, "多行间距（倍）", _lineSpacingFactor, 5);
            AddRow(root, "原文字高（倍）", _originalTextHeightScale, 6);
            AddRow(root, "译文字高（倍）", _translationTextHeightScale, 7);

            AddSection(root, "应用方式", 8);
            root.Controls.Add(_autoOriginal, 0, 9);
            root.SetColumnSpan(_autoOriginal, 2);
            var note = new Label
            {
                AutoSize = true,
                ForeColor = RenletroPaletteTheme.TextSecondary,
                Text = "关闭后，翻译完成时需要在图中手动指定插入位置。"
            };
            root.Controls.Add(note, 0, 10);
            root.SetColumnSpan(note, 2);

            // Stored so later relayouts and the compact-size measurement work on the grid itself,
            // not on the scroll host returned below.
            _contentLayout = root;
            ConfigureHorizontalFill(_modelView);
            ConfigureHorizontalFill(_targetLanguageHost);
            // The output-mode selector may stretch between 180 and 240 pixels, starting at 220,
            // while the model view and language host follow the column's full width.
            ConfigureFieldWidth(_outputMode, 180, 220, MinimumWidth96);

            return CreateScrollableContent(root);
        }

        /// <summary>
        /// Docking the grid to the top of an auto-scrolling panel keeps its natural height, so a
        /// window shorter than the content gets a vertical scroll bar instead of squeezed rows.
        /// </summary>
        private Control CreateScrollableContent(TableLayoutPanel content)
        {
            var host = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
            content.Dock = DockStyle.Top;
            host.Controls.Add(content);
            // Tracking the host's client width keeps the grid as wide as the visible area, so its
            // percent column stretches with the window.
            host.Resize += delegate
            {
                content.Width = Math.Max(0, host.ClientSize.Width);
                content.PerformLayout();
            };
            return host;
        }

        /// <summary>
        /// Right-to-left flow puts the first-added save button at the far right with cancel to its
        /// left. The status label fills the remaining left column and stays hidden until
        /// OnModelStatusChanged gives it text.
        /// </summary>
        private Control CreateButtonBar()
        {
            var buttons = new FlowLayoutPanel
            {
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Padding(0),
                Padding = new Padding(0),
                WrapContents = false
            };
            _saveButton = new Button
            {
                AutoSize = false,
                Size = new Size(SaveButtonWidth96, ActionButtonHeight96),
                Text = "确定"
            };
            // Cancel carries DialogResult.Cancel, so clicking it closes the dialog without a
            // handler. Save has none, so the dialog stays open until CommitPendingSettings sets
            // OK.
            _cancelButton = new Button
            {
                AutoSize = false,
                DialogResult = DialogResult.Cancel,
                Size = new Size(CancelButtonWidth96, ActionButtonHeight96),
                Text = "取消"
            };
            _saveButton.TabIndex = 7;
            _cancelButton.TabIndex = 8;
            _saveButton.Click += delegate { SaveSettings(); };

            buttons.Controls.Add(_saveButton);
            buttons.Controls.Add(_cancelButton);

            _modelStatusLabel = new Label
            {
                AutoEllipsis = true,
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = RenletroPaletteTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            _buttonBar = buttons;

            var bar = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                RowCount = 1
            };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.Controls.Add(_modelStatusLabel, 0, 0);
            bar.Controls.Add(buttons, 1, 0);

            // Enter runs the save handler and Escape the cancel button.
            AcceptButton = _saveButton;
            CancelButton = _cancelButton;
            return bar;
        }

        /// <summary>
        /// Puts a left-anchored caption in column 0 and the field in column 1 of the given row,
        /// resetting the field's margin to 2 pixels above and below so rows pack evenly.
        /// </summary>
        private static void AddRow(
            TableLayoutPanel root,
            string label,
            Control control,
            int row)
        {
            control.Margin = new Padding(0, 2, 0, 2);
            var caption = new Label
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Margin = new Padding(0, 2, 8, 2),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = label
            };
            root.Controls.Add(caption, 0, row);
            root.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Undocks the control and anchors it to both sides so it stretches with its cell between
        /// the given minimum and maximum widths; a height of 0 in these sizes leaves the height
        /// unconstrained.
        /// </summary>
        private static void ConfigureFieldWidth(
            Control control,
            int minimumWidth,
            int preferredWidth,
            int maximumWidth)
        {
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.MinimumSize = new Size(minimumWidth, 0);
            control.MaximumSize = new Size(maximumWidth, 0);
            control.Width = preferredWidth;
        }

        /// <summary>
        /// Lifts any width bounds while keeping the existing minimum height, so the control spans
        /// the whole cell width.
        /// </summary>
        private static void ConfigureHorizontalFill(Control control)
        {
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.MinimumSize = new Size(0, control.MinimumSize.Height);
            control.MaximumSize = Size.Empty;
        }

        /// <summary>
        /// The combo box fills a plain panel so the row height can be fixed on the panel;
        /// ApplyOwnerDrawMetrics later sets both to the same height.
        /// </summary>
        private static Panel CreateLanguageSelectorHost(ComboBox combo)
        {
            var host = new Panel
            {
                AutoSize = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            combo.Dock = DockStyle.Fill;
            combo.Margin = Padding.Empty;
            host.Controls.Add(combo);
            return host;
        }

        private static void AddSection(TableLayoutPanel root, string text, int row)
        {
            var label = new Label
            {
                AutoSize = true,
                Font = RenletroPaletteTheme.CreateUiFont(10F, FontStyle.Bold),
                ForeColor = RenletroPaletteTheme.TextPrimary,
                Margin = new Padding(0, 10, 0, 4),
                Text = text
            };
            root.Controls.Add(label, 0, row);
            root.SetColumnSpan(label, 2);
        }

        /// <summary>
        /// Index 1 means translated-only output, and any other normalized mode selects index 0.
        /// SaveSettings maps the index back the same way, so a mode other than the two shown is
        /// saved as bilingual.
        /// </summary>
        private ComboBox CreateOutputModeSelector(string outputMode)
        {
            return new ComboBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FormattingEnabled = true,
                MaximumSize = new Size(MinimumWidth96, 0),
                MinimumSize = new Size(180, 0),
                Width = 220,
                Items = { "原文 + 译文", "仅译文" },
                SelectedIndex = TranslationSettings.NormalizeOutputMode(outputMode) ==
                    TranslationSettings.TranslatedOnlyOutputMode ? 1 : 0
            };
        }

        /// <summary>
        /// Catalog options are added as objects, and the stored code is normalized first and
        /// matched case-insensitively against their codes. The first entry is selected when none
        /// matches.
        /// </summary>
        private ComboBox CreateLanguageSelector(string code)
        {
            var combo = new ComboBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                DrawMode = DrawMode.OwnerDrawFixed,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FormattingEnabled = true
            };
            // The drop-down width is recomputed each time the list opens because the combo box may
            // have been resized since it was last opened.
            combo.DropDown += delegate { ConfigureLanguageDropDown(combo); };
            combo.DrawItem += DrawLanguageItem;

            foreach (var option in TranslationLanguageCatalog.TargetLanguages)
            {
                combo.Items.Add(option);
            }

            var normalized = TranslationLanguageCatalog.NormalizeTarget(code);
            for (var i = 0; i < combo.Items.Count; i++)
            {
                var option = combo.Items[i] as TranslationLanguageOption;
                if (option != null &&
                    string.Equals(option.Code, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
            if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// DrawItem can arrive with an index of -1, so out-of-range indices and items that are not
        /// language options draw nothing. Each item gets a selection-aware background, an icon
        /// centred vertically 8 scaled pixels from the left, and a title and subtitle stacked in a
        /// vertically centred block, all scaled from the DPI of the graphics surface.
        /// </summary>
        private void DrawLanguageItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= ((ComboBox)sender).Items.Count) return;
            var option = ((ComboBox)sender).Items[e.Index] as TranslationLanguageOption;
            if (option == null) return;

            using (var background = new SolidBrush(
                (e.State & DrawItemState.Selected) == DrawItemState.Selected
                    ? Color.FromArgb(230, 243, 236)
                    : Color.White))
            {
                e.Graphics.FillRectangle(background, e.Bounds);
            }

            // The surface DPI is rounded and floored at 96, so a lower reported DPI still uses the
            // 96-DPI sizes.
            var dpi = Math.Max(96, (int)Math.Round(e.Graphics.DpiX));
            var iconSize = RenletroPaletteDpi.ScaleAtDpi(dpi, 32);
            var iconRect = new Rectangle(
                e.Bounds.X + RenletroPaletteDpi.ScaleAtDpi(dpi, 8),
                e.Bounds.Y + (e.Bounds.Height - iconSize) / 2,
                iconSize,
                iconSize);
            var icon = GetLanguageIcon(option, iconSize);
            if (icon != null)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(icon, iconRect);
            }

            var textX = iconRect.Right + RenletroPaletteDpi.ScaleAtDpi(dpi, 10);
            var horizontalMargin = RenletroPaletteDpi.ScaleAtDpi(dpi, 8);
            // Text width never drops below 20 scaled pixels, so a narrow item still yields a
            // usable rectangle to trim into.
            var textWidth = Math.Max(
                RenletroPaletteDpi.ScaleAtDpi(dpi, 20),
                e.Bounds.Right - textX - horizontalMargin);
            var titleHeight = RenletroPaletteDpi.ScaleAtDpi(dpi, 18);
            var subtitleHeight = RenletroPaletteDpi.ScaleAtDpi(dpi, 16);
            var lineGap = RenletroPaletteDpi.ScaleAtDpi(dpi, 1);
            // Worked at 96 DPI, a 40-pixel item holds an 18-pixel title, a 1-pixel gap and a
            // 16-pixel subtitle. That makes a 35-pixel block starting (40 - 35) / 2 = 2 pixels
            // down. The Math.Max keeps the block at the top when the item is shorter than the
            // block.
            var blockHeight = titleHeight + lineGap + subtitleHeight;
            var blockTop = e.Bounds.Top +
                Math.Max(0, (e.Bounds.Height - blockHeight) / 2);
            var titleRect = new RectangleF(
                textX,
                blockTop,
                textWidth,
                titleHeight);
            var subtitleRect = new RectangleF(
                textX,
                blockTop + titleHeight + lineGap,
                textWidth,
                subtitleHeight);
            using (var titleFont = RenletroPaletteTheme.CreateUiFont(9.5F, FontStyle.Bold))
            using (var subtitleFont = RenletroPaletteTheme.CreateUiFont(8.25F, FontStyle.Regular))
            using (var titleBrush = new SolidBrush(Color.FromArgb(35, 35, 35)))
            using (var subtitleBrush = new SolidBrush(Color.FromArgb(95, 95, 95)))
            using (var format = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            {
                // The title falls back to the code when no display name is set. The subtitle shows
                // the code with a marker appended for right-to-left languages, and both lines trim
                // with an ellipsis instead of wrapping.
                e.Graphics.DrawString(option.DisplayName ?? option.Code, titleFont, titleBrush, titleRect, format);
                var direction = string.Equals(option.Direction, "rtl", StringComparison.OrdinalIgnoreCase) ? " · RTL" : "";
                e.Graphics.DrawString(option.Code + direction, subtitleFont, subtitleBrush, subtitleRect, format);
            }

            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
            {
                e.DrawFocusRectangle();
            }
        }

        /// <summary>
        /// Keys include the icon size, so after a DPI change a new entry is made for the new size.
        /// A stored null still counts as a hit, so an option without an icon is not reloaded on
        /// every paint.
        /// </summary>
        private Image GetLanguageIcon(
            TranslationLanguageOption option,
            int iconSize)
        {
            var cacheKey = (option == null ? "" : option.Code ?? "").Trim() +
                "@" + iconSize.ToString();
            Image icon;
            if (_languageIcons.TryGetValue(cacheKey, out icon)) return icon;

            icon = RenletroLanguageIconLoader.Load(option);
            _languageIcons[cacheKey] = icon;
            return icon;
        }

        /// <summary>
        /// Disposal errors are swallowed so one failing image cannot stop the rest from being
        /// released, and clearing the cache makes the next paint reload icons.
        /// </summary>
        private void DisposeLanguageIcons()
        {
            foreach (var icon in _languageIcons.Values)
            {
                try { icon?.Dispose(); } catch (Exception) { }
            }
            _languageIcons.Clear();
        }

        /// <summary>
        /// Skips until the combo box has a handle, then reads its DPI. The host height is the
        /// larger of the combo's preferred height and the scaled 40-pixel item height plus 4 scaled
        /// pixels. Equal minimum and maximum heights keep the layout grid from stretching or
        /// shrinking the host.
        /// </summary>
        private void ApplyOwnerDrawMetrics()
        {
            if (_targetLanguage == null ||
                _targetLanguageHost == null ||
                !_targetLanguage.IsHandleCreated)
            {
                return;
            }
            var dpi = RenletroPaletteDpi.GetDpi(_targetLanguage);
            var itemHeight = RenletroPaletteDpi.ScaleAtDpi(dpi, LanguageItemHeight96);
            _targetLanguage.ItemHeight = itemHeight;
            var hostPadding = RenletroPaletteDpi.ScaleAtDpi(dpi, 4);
            var hostHeight = Math.Max(
                _targetLanguage.PreferredHeight,
                itemHeight + hostPadding);
            _targetLanguageHost.SuspendLayout();
            _targetLanguageHost.Height = hostHeight;
            _targetLanguageHost.MinimumSize = new Size(0, hostHeight);
            _targetLanguageHost.MaximumSize = new Size(0, hostHeight);
            _targetLanguage.Height = hostHeight;
            _targetLanguageHost.ResumeLayout(true);
            // The drop-down fits LanguageVisibleItems rows plus 2 scaled pixels. Its width is
            // refreshed afterwards because the combo's width may have changed with the new height
            // and layout.
            _targetLanguage.DropDownHeight =
                itemHeight * LanguageVisibleItems +
                RenletroPaletteDpi.ScaleAtDpi(dpi, 2);
            ConfigureLanguageDropDown(_targetLanguage);
            _contentLayout?.PerformLayout();
            _rootLayout?.PerformLayout();
            PerformLayout();
        }

        /// <summary>
        /// Uses 96 DPI until the form has a handle. Setting MinimumSize as well as Size stops
        /// layout from shrinking the buttons below their scaled size.
        /// </summary>
        private void ApplyActionButtonMetrics()
        {
            if (_saveButton == null || _cancelButton == null) return;
            var dpi = IsHandleCreated ? RenletroPaletteDpi.GetDpi(this) : 96;
            var buttonHeight = RenletroPaletteDpi.ScaleAtDpi(
                dpi,
                ActionButtonHeight96);
            var saveSize = new Size(RenletroPaletteDpi.ScaleAtDpi(dpi, SaveButtonWidth96), buttonHeight);
            var cancelSize = new Size(RenletroPaletteDpi.ScaleAtDpi(dpi, CancelButtonWidth96), buttonHeight);
            _saveButton.MinimumSize = saveSize;
            _saveButton.Size = saveSize;
            _cancelButton.MinimumSize = cancelSize;
            _cancelButton.Size = cancelSize;
            var gap = RenletroPaletteDpi.ScaleAtDpi(dpi, ActionButtonGap96);
            _saveButton.Margin = new Padding(0);
            // With right-to-left flow the cancel button sits left of save, so its right margin
            // forms the gap between them.
            _cancelButton.Margin = new Padding(0, 0, gap, 0);
            _buttonBar?.PerformLayout();
            _rootLayout?.PerformLayout();
        }

        /// <summary>
        /// Keeps the open list at least 160 scaled pixels wide even when the field is narrower, and
        /// does nothing before the handle exists.
        /// </summary>
        private static void ConfigureLanguageDropDown(ComboBox combo)
        {
            if (combo == null || !combo.IsHandleCreated) return;
            var dpi = RenletroPaletteDpi.GetDpi(combo);
            var minimumWidth = RenletroPaletteDpi.ScaleAtDpi(dpi, 160);
            combo.DropDownWidth = Math.Max(combo.Width, minimumWidth);
        }

        /// <summary>
        /// The DpiChanged reference sits in its own method so it is resolved only when this method
        /// is called, inside the constructor's try block.
        /// </summary>
        private void SubscribeDpiChanged()
        {
            DpiChanged += OnDialogDpiChanged;
        }

        /// <summary>
        /// The work is posted rather than done inline so it runs after the form has handled the DPI
        /// change itself. Icons are dropped so they reload at the new size, and the window is
        /// clamped last, once the relayout has settled the new metrics. BeginInvoke throws
        /// InvalidOperationException when the form has no usable handle, and that case is ignored.
        /// </summary>
        private void OnDialogDpiChanged(object sender, DpiChangedEventArgs e)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed) return;
                    _modelView.UpdateDpi();
                    ApplyOwnerDrawMetrics();
                    ApplyActionButtonMetrics();
                    DisposeLanguageIcons();
                    _targetLanguage.Invalidate();
                    _contentLayout?.PerformLayout();
                    _rootLayout?.PerformLayout();
                    PerformLayout();
                    ClampCurrentSizeToWorkingArea();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Builds the new settings from a clone of the controller's current translation section, so
        /// fields the dialog does not edit keep their present values; a null selection becomes
        /// NormalizeTarget(null).
        /// </summary>
        private void SaveSettings()
        {
            var option = _targetLanguage.SelectedItem as TranslationLanguageOption;
            var translation = (_settingsController.State.Translation ?? new TranslationSettings()).Clone();
            translation.TargetLanguage =
                TranslationLanguageCatalog.NormalizeTarget(option == null ? null : option.Code);
            // Spinner decimals are stored as doubles; the controls already hold them to 0.1 to
            // 3.0.
            translation.LineSpacingFactor = (double)_lineSpacingFactor.Value;
            translation.OriginalTextHeightScale = (double)_originalTextHeightScale.Value;
            translation.TranslationTextHeightScale = (double)_translationTextHeightScale.Value;
            translation.OutputMode = _outputMode.SelectedIndex == 1
                ? TranslationSettings.TranslatedOnlyOutputMode
                : TranslationSettings.BilingualOutputMode;
            _pendingTranslationSettings = translation;
            // Staged with the rest: a model commit's state change resets the box before the
            // commit ends.
            _pendingApplyMode = _autoOriginal.Checked
                ? TranslationApplyMode.OriginalLocation
                : TranslationApplyMode.UserLocation;

            // With an uncommitted model choice, saving takes two steps: the buttons are disabled
            // and the rest waits for OnModelChanged or OnModelCommitFailed. A false return from
            // CommitSelection means the commit never started, so the buttons are restored and the
            // staged values stay for the next click.
            if (_modelView.HasPendingChanges)
            {
                _waitingForModelCommit = true;
                SetCommitButtonsEnabled(false);
                if (!_modelView.CommitSelection())
                {
                    _waitingForModelCommit = false;
                    SetCommitButtonsEnabled(true);
                    MessageBox.Show(this, "模型服务当前忙碌，请稍后重试。", "设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            // With no model change pending, the staged values go to the controller at once.
            CommitPendingSettings();
        }

        /// <summary>
        /// Runs from a direct save or from the model commit callback, and does nothing when nothing
        /// is staged. On rejection the staged values are kept and the buttons re-enabled so the
        /// user can retry. On success the staging is cleared, the result is set to OK and the form
        /// closes.
        /// </summary>
        private void CommitPendingSettings()
        {
            if (_pendingTranslationSettings == null) return;
            if (!_settingsController.SetTranslationAndApplyMode(
                _pendingTranslationSettings,
                _pendingApplyMode))
            {
                SetCommitButtonsEnabled(true);
                MessageBox.Show(this, "设置应用失败。", "设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _pendingTranslationSettings = null;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Every model change is forwarded to the controller, not only those that come from a save.
        /// The waiting flag is cleared before committing so later ModelChanged events only update
        /// the catalog.
        /// </summary>
        private void OnModelChanged(TranslatorModelCatalog catalog)
        {
            _settingsController.SetModelCatalog(catalog);
            if (_waitingForModelCommit)
            {
                _waitingForModelCommit = false;
                CommitPendingSettings();
            }
        }

        /// <summary>
        /// A failed model commit ends the wait and re-enables the buttons. The staged values stay
        /// in place, so clicking save again retries both steps.
        /// </summary>
        private void OnModelCommitFailed(string error)
        {
            _waitingForModelCommit = false;
            SetCommitButtonsEnabled(true);
            MessageBox.Show(this, error, "模型设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// May be raised off the UI thread, in which case the call is reposted to the form's thread
        /// and re-entered there. A blank or null status hides the label instead of leaving an empty
        /// strip.
        /// </summary>
        private void OnModelStatusChanged(string text)
        {
            if (IsDisposed || _modelStatusLabel == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(delegate { OnModelStatusChanged(text); })); }
                catch (InvalidOperationException) { }
                return;
            }
            _modelStatusLabel.Text = text ?? "";
            _modelStatusLabel.Visible = !string.IsNullOrWhiteSpace(text);
        }

        private void SetCommitButtonsEnabled(bool enabled)
        {
            if (_saveButton != null) _saveButton.Enabled = enabled;
            if (_cancelButton != null) _cancelButton.Enabled = enabled;
        }

        /// <summary>
        /// Needs a handle because it may have to marshal through BeginInvoke. It pushes the
        /// controller's apply mode and model catalog back into the check box and model view, and
        /// leaves the other controls as the user set them.
        /// </summary>
        private void OnSettingsStateChanged(RenletroPaletteSettingsState state)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(delegate { OnSettingsStateChanged(state); }));
                    return;
                }
                _autoOriginal.Checked = state.ApplyMode == TranslationApplyMode.OriginalLocation;
                _modelView.SetCatalog(state.ModelCatalog);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs once after the first show and forces a layout first so preferred sizes are current.
        /// Available space is the working area minus the border and a scaled 16-pixel margin on
        /// each side: for example, 1080 - 39 - 2 * 16 = 1009 at 96 DPI with a 39-pixel border.
        /// Height is the grid and button bar preferred heights plus root padding and 16 more, e.g.
        /// 300 + 36 + 24 + 16 = 376, capped at the available height.
        /// </summary>
        private void ApplyInitialCompactSize()
        {
            if (_initialSizeApplied || IsDisposed) return;
            _initialSizeApplied = true;

            PerformLayout();
            _contentLayout?.PerformLayout();
            _rootLayout?.PerformLayout();

            var workingArea = Screen.FromControl(this).WorkingArea;
            var dpi = Math.Max(96, RenletroPaletteDpi.GetDpi(this));
            var nonClientWidth = Math.Max(0, Width - ClientSize.Width);
            var nonClientHeight = Math.Max(0, Height - ClientSize.Height);
            var screenMargin = RenletroPaletteDpi.ScaleAtDpi(dpi, 16);
            var availableWidth = Math.Max(1, workingArea.Width - nonClientWidth - screenMargin * 2);
            var availableHeight = Math.Max(1, workingArea.Height - nonClientHeight - screenMargin * 2);
            var minimumClientWidth = RenletroPaletteDpi.ScaleAtDpi(dpi, MinimumWidth96);
            var minimumClientHeight = RenletroPaletteDpi.ScaleAtDpi(dpi, MinimumHeight96);
            // MinimumSize is an outer window size, so the border is added to the client minimums.
            // Each value is capped at what the screen can show, so a small working area never
            // forces the window past it.
            MinimumSize = new Size(
                Math.Min(minimumClientWidth + nonClientWidth, availableWidth + nonClientWidth),
                Math.Min(minimumClientHeight + nonClientHeight, availableHeight + nonClientHeight));

            var contentHeight = (_contentLayout == null
                ? 0
                : _contentLayout.PreferredSize.Height) +
                (_buttonBar == null ? 0 : _buttonBar.PreferredSize.Height);
            var fittedHeight = contentHeight +
                (_rootLayout == null ? 0 : _rootLayout.Padding.Vertical) +
                RenletroPaletteDpi.ScaleAtDpi(dpi, 16);
            if (fittedHeight <= 0) fittedHeight = RenletroPaletteDpi.ScaleAtDpi(dpi, FallbackHeight96);

            // Width is the scaled default width, capped at the available width just like the
            // height.
            var initialWidth = Math.Min(RenletroPaletteDpi.ScaleAtDpi(dpi, DefaultWidth96), availableWidth);
            var initialHeight = Math.Min(fittedHeight, availableHeight);
            ClientSize = new Size(Math.Max(1, initialWidth), Math.Max(1, initialHeight));
        }

        /// <summary>
        /// Only ever shrinks the window. The minimum size and client size are cut down to the
        /// current screen's working area, less the border and a scaled 16-pixel margin per side,
        /// and ClientSize is set only when a dimension actually changes.
        /// </summary>
        private void ClampCurrentSizeToWorkingArea()
        {
            if (IsDisposed) return;
            var workingArea = Screen.FromControl(this).WorkingArea;
            var dpi = Math.Max(96, RenletroPaletteDpi.GetDpi(this));
            var nonClientWidth = Math.Max(0, Width - ClientSize.Width);
            var nonClientHeight = Math.Max(0, Height - ClientSize.Height);
            var screenMargin = RenletroPaletteDpi.ScaleAtDpi(dpi, 16);
            var availableWidth = Math.Max(1, workingArea.Width - nonClientWidth - screenMargin * 2);
            var availableHeight = Math.Max(1, workingArea.Height - nonClientHeight - screenMargin * 2);
            var minimumWidth = Math.Min(MinimumSize.Width, availableWidth + nonClientWidth);
            var minimumHeight = Math.Min(MinimumSize.Height, availableHeight + nonClientHeight);
            MinimumSize = new Size(Math.Max(1, minimumWidth), Math.Max(1, minimumHeight));

            var width = Math.Min(ClientSize.Width, availableWidth);
            var height = Math.Min(ClientSize.Height, availableHeight);
            if (width != ClientSize.Width || height != ClientSize.Height)
            {
                ClientSize = new Size(Math.Max(1, width), Math.Max(1, height));
            }
        }

        /// <summary>
        /// Values outside the range are clamped before assignment because NumericUpDown.Value
        /// throws when set outside Minimum and Maximum. A stored 5.0, for example, shows as 3.00
        /// and 0.05 as 0.10. The display keeps two decimals and steps by 0.01.
        /// </summary>
        private NumericUpDown CreateNumber(
            double value,
            decimal minimum,
            decimal maximum)
        {
            var control = new NumericUpDown
            {
                Anchor = AnchorStyles.Left,
                DecimalPlaces = 2,
                Increment = 0.01M,
                Maximum = maximum,
                Minimum = minimum,
                MaximumSize = new Size(120, 0),
                MinimumSize = new Size(100, 0),
                Width = 112
            };
            var decimalValue = (decimal)value;
            if (decimalValue < minimum) decimalValue = minimum;
            if (decimalValue > maximum) decimalValue = maximum;
            control.Value = decimalValue;
            return control;
        }

        /// <summary>
        /// The shared theme event may arrive from another thread, so the handler reposts itself and
        /// ignores the InvalidOperationException that BeginInvoke throws when the handle is gone.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs args)
        {
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(delegate
                    {
                        OnThemeChanged(sender, args);
                    }));
                    return;
                }
                ApplyDialogTheme();
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Sets fixed light colours rather than following the shared theme, and runs again on every
        /// theme change so the dialog stays light. The null checks cover the buttons and status
        /// label, which exist only after CreateRootLayout has run.
        /// </summary>
        private void ApplyDialogTheme()
        {
            BackColor = Color.White;
            ForeColor = Color.FromArgb(35, 35, 35);

            RenletroPaletteSettingsTheme.Apply(_rootLayout, true);
            _modelView.ApplyLightTheme();
            if (_modelStatusLabel != null)
            {
                _modelStatusLabel.BackColor = Color.White;
                _modelStatusLabel.ForeColor = Color.FromArgb(95, 95, 95);
            }
            if (_saveButton != null)
            {
                _saveButton.BackColor = Color.FromArgb(0, 107, 60);
                _saveButton.ForeColor = Color.White;
                _saveButton.FlatStyle = FlatStyle.Flat;
                _saveButton.FlatAppearance.BorderSize = 1;
                _saveButton.FlatAppearance.BorderColor = Color.FromArgb(0, 82, 46);
                _saveButton.Font = RenletroPaletteTheme.CreateUiFont(9F, FontStyle.Bold);
                // Turning off the visual-style background lets the flat button show its own
                // BackColor.
                _saveButton.UseVisualStyleBackColor = false;
            }
        }
    }
}
