/*
 * Builds the palette page as one column of rows: user info, drawing, model and translation
 * settings, apply mode, buttons, status, summary, and a history list that takes the remaining
 * height. It exposes setters the host calls to refresh each part. Button clicks, the user info
 * view's actions and the apply mode view's changes are re-raised as this control's own events, so
 * the host handles them in one place. The document label keeps the full name and refits it to its
 * width whenever that width changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    /// <summary>
    /// The palette page: account line, active drawing, model and translation settings, apply mode,
    /// the translate / apply / settings buttons, the status line and the history list. Buttons raise
    /// ActionRequested with the key in their Tag.
    /// </summary>
    public sealed class RenletroPaletteControl : UserControl
    {
        private readonly RenletroPaletteUserInfoView _userInfoView = new RenletroPaletteUserInfoView();
        private readonly RenletroPaletteApplyModeView _applyModeView = new RenletroPaletteApplyModeView();
        private readonly Label _documentLabel;
        private readonly Button _modelButton;
        private readonly Label _translationLabel;
        private readonly Button _applyButton;
        private readonly Label _statusLabel;
        private readonly Label _summaryLabel;
        /// <summary>
        /// The full name as last set. The label shows a shortened form, so the full name is kept
        /// for refitting on resize.
        /// </summary>
        private string _documentName = "";

        public event Action<string> ActionRequested;
        public event Action<TranslationApplyMode> ApplyModeChanged;

        public RenletroPaletteControl()
        {
            // Scales the layout with the screen DPI rather than the font.
            AutoScaleMode = AutoScaleMode.Dpi;
            Dock = DockStyle.Fill;
            RenletroPaletteTheme.StyleRoot(this);
            // Created before the layout because it is one of its rows.
            HistoryView = new RenletroPaletteHistoryView();

            _documentLabel = CreateLabel("", true);
            // The path is shortened to the label's width, so it is shortened again when that changes.
            _documentLabel.Resize += delegate { SetDocumentName(_documentName); };
            _modelButton = CreateButton("服务端默认模型", "model", false);
            // Undocked and auto-sized, so the button takes its text's width in the auto-size
            // column and leaves the percent column to the settings label.
            _modelButton.Dock = DockStyle.None;
            _modelButton.AutoSize = true;
            _modelButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _translationLabel = CreateLabel("", true);
            _statusLabel = CreateLabel("等待翻译任务", false);
            _summaryLabel = CreateLabel("", true);
            _applyButton = CreateButton("应用", "apply", false);

            var settingsRow = CreateRow(2);
            settingsRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            settingsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            settingsRow.Controls.Add(_modelButton, 0, 0);
            settingsRow.Controls.Add(_translationLabel, 1, 0);

            var buttonRow = CreateRow(3);
            // Three equal percent columns split the row's width evenly among the buttons.
            for (var i = 0; i < 3; i++)
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 3));
            // Only the translate button is primary and bold; its key translate_net is forwarded
            // unchanged.
            buttonRow.Controls.Add(CreateButton("翻译当前图纸", "translate_net", true), 0, 0);
            buttonRow.Controls.Add(_applyButton, 1, 0);
            buttonRow.Controls.Add(CreateButton("设置", "settings", false), 2, 0);

            var layout = new TableLayoutPanel
            {
                BackColor = RenletroPaletteTheme.PaletteBackground,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The array order is the display order from top to bottom.
            Control[] rows = { _userInfoView, _documentLabel, settingsRow, _applyModeView, buttonRow, _statusLabel, _summaryLabel, HistoryView };
            layout.RowCount = rows.Length;
            foreach (Control row in rows)
            {
                // Only the history row takes a percent share, so it gets all the height left after
                // the auto-sized rows.
                layout.RowStyles.Add(row == HistoryView ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
                // Controls.Count at the time of each add is the next free row index, so each row
                // lands below the previous one.
                layout.Controls.Add(row, 0, layout.Controls.Count);
            }
            Controls.Add(layout);

            // Forwards the user info view's action keys through the same event the buttons use.
            _userInfoView.ActionRequested += key => ActionRequested?.Invoke(key);
            _applyModeView.ApplyModeChanged += mode => ApplyModeChanged?.Invoke(mode);
        }

        public RenletroPaletteHistoryView HistoryView { get; }

        public void SetStatus(string message)
        {
            // A null message clears the line.
            _statusLabel.Text = message ?? "";
        }

        public void SetTaskSummary(TranslationPanelState state)
        {
            _summaryLabel.Text = RenletroPaletteTaskSummary.FormatDetails(state);
        }

        public void SetDocumentName(string documentName)
        {
            _documentName = documentName ?? "";
            // An empty name shows the no-drawing text. Any other name is fitted to the label's
            // current width in the label's font.
            _documentLabel.Text = string.IsNullOrWhiteSpace(_documentName)
                ? "没有活动图纸"
                : RenletroPalettePathDisplay.Format(_documentName, _documentLabel.Font, _documentLabel.Width);
        }

        /// <summary>
        /// Shows the chosen model's title, or the server default with the model it stands for.
        /// </summary>
        public void SetSelectedModel(TranslatorModelCatalog catalog)
        {
            // A null catalog gives a null option. For example, with no match and a default model
            // m, the button reads the server default with m in brackets; with no default either,
            // it shows the plain server-default text.
            TranslatorModelOption option = catalog?.Find(catalog.SelectedModel);
            if (option != null)
                _modelButton.Text = option.Title;
            else
                _modelButton.Text = string.IsNullOrWhiteSpace(catalog?.DefaultModel) ? "服务端默认模型" : "服务端默认（" + catalog.DefaultModel + "）";
        }

        public void SetTranslationSettings(TranslationSettings settings)
        {
            settings = settings ?? new TranslationSettings();
            // The mode is normalised before the comparison, so any value other than
            // translated-only shows as original plus translation.
            string outputMode = TranslationSettings.NormalizeOutputMode(settings.OutputMode) == TranslationSettings.TranslatedOnlyOutputMode
                ? "仅译文"
                : "原文 + 译文";
            // The label reads the target language's display name, a middle dot, then the mode.
            _translationLabel.Text = TranslationLanguageCatalog.FindTarget(settings.TargetLanguage).DisplayName + " · " + outputMode;
        }

        public void SetApplyMode(TranslationApplyMode mode)
        {
            _applyModeView.SetApplyMode(mode);
        }

        public void SetApplyLatestAvailable(bool available)
        {
            // The button's clicks still go through ActionRequested; only its enabled state follows
            // the flag.
            _applyButton.Enabled = available;
        }

        public void SetUserInfoLoading()
        {
            _userInfoView.SetLoading();
        }

        public void SetUserInfo(UserInfoState state)
        {
            _userInfoView.SetState(state);
        }

        public void ApplyTheme()
        {
            RenletroPaletteTheme.ApplyTheme(this);
        }

        private static TableLayoutPanel CreateRow(int columns)
        {
            // Rows size to their content and fill the column's width.
            return new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = RenletroPaletteTheme.Surface,
                ColumnCount = columns,
                Dock = DockStyle.Fill,
                RowCount = 1
            };
        }

        private Label CreateLabel(string text, bool secondary)
        {
            // Inside the initializer, Font refers to this control's font, not the new label's. The
            // minimum height is therefore that font's height plus 8.
            var label = new Label
            {
                AutoEllipsis = true,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = RenletroPaletteTheme.CreateUiFont(9F),
                MinimumSize = new Size(0, Font.Height + 8),
                Padding = new Padding(8, 0, 8, 0),
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Theme colours are applied after construction, using the secondary flag.
            RenletroPaletteTheme.StyleLabel(label, secondary);
            return label;
        }

        /// <summary>
        /// The model button opens the settings, where the model is chosen.
        /// </summary>
        private Button CreateButton(string text, string key, bool primary)
        {
            // As in CreateLabel, Font.Height here is this control's font, so the height is that
            // plus 16.
            var button = new Button
            {
                Dock = DockStyle.Fill,
                Font = RenletroPaletteTheme.CreateUiFont(9F, primary ? FontStyle.Bold : FontStyle.Regular),
                Height = Font.Height + 16,
                Margin = new Padding(4),
                Tag = key,
                Text = text,
                UseVisualStyleBackColor = false
            };
            RenletroPaletteTheme.StyleButton(button, primary);
            // The model key is sent as settings, so the model button and the settings button raise
            // the same action.
            button.Click += delegate { ActionRequested?.Invoke(key == "model" ? "settings" : key); };
            return button;
        }
    }
}
