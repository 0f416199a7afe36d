using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolnoRo.Core;
using SolnoRo.Config;
using SolnoRo.Interop;

namespace SolnoRo.Palette
{
    /// <summary>
    /// Loads a card icon by mapping the model ID to an asset file, reading it into a separate
    /// in-memory copy and, when asked, shrinking it to fit a square box.
    /// </summary>
    internal static class RenletroPaletteModelIconLoader
    {
        public static Image Load(TranslatorModelOption option)
        {
            // Returns null when the mapped asset is missing or cannot be read, so callers must
            // handle a card with no image.
            return LoadCopy(ResolveAssetPath(option));
        }

        /// <summary>
        /// A Bitmap built from a path keeps the file open for as long as it lives. Copying it into
        /// a new Bitmap and disposing the source releases the file, and the caller owns the
        /// returned copy.
        /// </summary>
        internal static Image LoadCopy(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (Bitmap source = new Bitmap(path))
                    return new Bitmap(source);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return null;
            }
        }

        /// <summary>
        /// Shrinks but never enlarges. The factor is the smaller of the two axis ratios, capped at
        /// 1. Example: a 96x64 image with maxSize 48 gives ratios 0.5 and 0.75, so factor 0.5 and a
        /// 48x32 result. A 32x32 image gives 1.5, capped to 1, so the loaded copy itself is
        /// returned.
        /// </summary>
        public static Image LoadScaled(TranslatorModelOption option, int maxSize)
        {
            Image source = Load(option);
            if (source == null) return null;
            try
            {
                // Math.Max(1, ...) keeps a zero-width or zero-height image from dividing by zero.
                double factor = Math.Min(
                    (double)maxSize / Math.Max(1, source.Width),
                    (double)maxSize / Math.Max(1, source.Height));
                factor = Math.Min(1.0, factor);
                // Rounding could reach 0 for a very thin image, so each side is held to at least
                // one pixel.
                int width = Math.Max(1, (int)Math.Round(source.Width * factor));
                int height = Math.Max(1, (int)Math.Round(source.Height * factor));
                // Nothing to resize, so the copy from Load is handed back directly and the caller
                // becomes its owner.
                if (width == source.Width && height == source.Height)
                    return source;

                Bitmap scaled = new Bitmap(width, height);
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    // A transparent clear keeps the icon's alpha areas see-through on the card
                    // background.
                    graphics.Clear(Color.Transparent);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.DrawImage(source, new Rectangle(0, 0, width, height));
                }
                // Once drawn, the unscaled copy is no longer needed. On any failure it is also
                // disposed and null is returned, so the card simply shows no icon.
                source.Dispose();
                return scaled;
            }
            catch
            {
                source.Dispose();
                return null;
            }
        }

        private static string ResolveAssetPath(TranslatorModelOption option)
        {
            // The model ID is normalized first: null becomes empty, then it is trimmed and
            // lowercased, so prefix matching ignores case and padding. Prefixes are checked in
            // order, the first match wins, and unmatched IDs, including the default card's null
            // option, keep the fallback file.
            string model = (option?.Model ?? "").Trim().ToLowerInvariant();
            string fileName = "model_default.png";
            if (model.StartsWith("hy3", StringComparison.Ordinal))
                fileName = "hy3.png";
            else if (model.StartsWith("ds-", StringComparison.Ordinal))
                fileName = "deepseek.png";
            else if (model.StartsWith("kimi", StringComparison.Ordinal))
                fileName = "kimi.png";
            else if (model.StartsWith("glm", StringComparison.Ordinal))
                fileName = "glm.png";
            else if (model.StartsWith("qwen", StringComparison.Ordinal))
                fileName = "qwen.png";

            // Assets are looked up in an Assets folder beside the loaded assembly. If no directory
            // can be derived, the path is relative and resolves against the current directory.
            string addInDirectory = Path.GetDirectoryName(typeof(RenletroPaletteModelIconLoader).Assembly.Location) ?? "";
            return Path.Combine(addInDirectory, "Assets", fileName);
        }
    }

    /// <summary>
    /// Builds the text, colors and tooltip for one model card button.
    /// </summary>
    internal static class RenletroPaletteModelCardStyle
    {
        /// <summary>
        /// A null option stands for the server-default card: a fixed line plus the default model
        /// name. Otherwise the card has three lines. The first is the title, falling back to the
        /// model ID and then to fixed text, followed by the model ID and a rate line with a fixed
        /// fallback.
        /// </summary>
        public static string FormatText(TranslatorModelOption option, string defaultModel)
        {
            if (option == null)
                return "使用服务端默认\n" + defaultModel;

            string title = option.Title ?? option.Model ?? "翻译模型";
            return title + "\n" +
                option.Model + "\n" +
                "倍率 " + (option.RateText ?? "未知");
        }

        /// <summary>
        /// Chooses between a fixed light palette and the shared theme colors. Selected cards get
        /// the selection colors, a 2-pixel accent border and a check-mark prefix. Text is rebuilt
        /// from AccessibleName each time, so AccessibleName must hold the plain card text before
        /// this runs, and repeated calls never stack check marks.
        /// </summary>
        public static void Apply(Button button, bool selected, bool lightTheme = false)
        {
            Color cardBackground = lightTheme ? Color.White : RenletroPaletteTheme.Surface;
            Color cardForeground = lightTheme ? Color.FromArgb(35, 35, 35) : RenletroPaletteTheme.TextPrimary;
            Color selectedBackground = lightTheme ? Color.FromArgb(225, 239, 255) : RenletroPaletteTheme.SelectionBackground;
            Color selectedForeground = lightTheme ? Color.FromArgb(20, 55, 100) : RenletroPaletteTheme.SelectionForeground;
            Color border = lightTheme ? Color.FromArgb(165, 180, 200) : RenletroPaletteTheme.Border;
            Color accentBlue = lightTheme ? Color.FromArgb(0, 102, 204) : RenletroPaletteTheme.AccentBlue;
            button.BackColor = selected ? selectedBackground : cardBackground;
            button.ForeColor = selected ? selectedForeground : cardForeground;
            button.FlatAppearance.BorderColor = selected ? accentBlue : border;
            button.FlatAppearance.BorderSize = selected ? 2 : 1;
            button.Text = (selected ? "✓ " : "") + button.AccessibleName;
        }

        /// <summary>
        /// A null option gets a fixed tooltip. Any other option gets lines for the model ID, rate
        /// and description.
        /// </summary>
        public static string GetTooltip(TranslatorModelOption option)
        {
            if (option == null) return "使用服务端默认模型";
            return "模型 ID：" + option.Model + "\n倍率：" + option.RateText + "\n" + option.Description;
        }
    }

    /// <summary>
    /// Shows a two-column grid of card buttons, the server-default card first and then one per
    /// catalog model. It keeps the user's unsaved pick apart from the catalog's saved selection,
    /// and nothing is saved until CommitSelection runs.
    /// </summary>
    public sealed class RenletroPaletteModelSelectorView : UserControl
    {
        private readonly RenletroModelService _service;
        private readonly TableLayoutPanel _modelsPanel;
        private readonly Label _statusLabel;
        private readonly Button _refreshButton;
        /// <summary>
        /// Created stopped. It is started only while the service is busy with other work, and it
        /// then polls every 250 ms for a catalog that is already available.
        /// </summary>
        private readonly Timer _catalogWaitTimer;
        /// <summary>
        /// Holds the icons assigned to the current buttons, so they can be disposed together when
        /// the cards are rebuilt or the view is disposed.
        /// </summary>
        private readonly List<Image> _icons = new List<Image>();
        private readonly ToolTip _toolTip;
        private TranslatorModelCatalog _catalog;
        /// <summary>
        /// The model ID the user has picked but not yet saved, where an empty string means the
        /// server-default card. It is compared ordinally with each button's Tag.
        /// </summary>
        private string _pendingModel = "";
        /// <summary>
        /// True while a refresh or save started by this view is outstanding. While set, it blocks
        /// new picks, refreshes and commits.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Remembered so that cards rebuilt later use the same palette as the rest of the view.
        /// </summary>
        private bool _lightTheme;

        /// <summary>
        /// Raised after a successful save, carrying the catalog returned by the service.
        /// </summary>
        public event Action<TranslatorModelCatalog> ModelChanged;
        /// <summary>
        /// Raised with the error text when a save fails.
        /// </summary>
        public event Action<string> ModelCommitFailed;
        public event Action<string> StatusChanged;

        public RenletroPaletteModelSelectorView(RenletroModelService service, TranslatorModelCatalog catalog)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _catalog = catalog;
            // Starting the pending pick at the saved selection makes HasPendingChanges false until
            // the user clicks a different card.
            _pendingModel = catalog?.SelectedModel ?? "";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = false;
            Dock = DockStyle.Fill;
            BackColor = RenletroPaletteTheme.Surface;
            ForeColor = RenletroPaletteTheme.TextPrimary;
            MinimumSize = new Size(360, 320);
            _toolTip = new ToolTip
            {
                AutoPopDelay = 6000,
                InitialDelay = 400,
                ReshowDelay = 200
            };

            var root = new TableLayoutPanel
            {
                AutoSize = false,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                RowCount = 3
            };
            // The header sizes to its content, the card area takes all remaining height, and the
            // status line sits at the bottom.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Fill
            };
            // The stretching title column pushes the refresh button to the right edge.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Padding = new Padding(0, 4, 0, 6),
                Text = "翻译模型"
            }, 0, 0);

            _refreshButton = new Button
            {
                AutoSize = true,
                Text = "刷新"
            };
            _refreshButton.Click += (sender, args) => RefreshModels();
            header.Controls.Add(_refreshButton, 1, 0);
            root.Controls.Add(header, 0, 0);

            // A double-buffered panel with two equal columns that adds rows as cards are appended.
            _modelsPanel = new SmoothTableLayoutPanel
            {
                AutoScroll = true,
                BackColor = RenletroPaletteTheme.Surface,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                Padding = new Padding(6)
            };
            _modelsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _modelsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.Controls.Add(_modelsPanel, 0, 1);

            _statusLabel = new Label
            {
                AutoEllipsis = true,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 28,
                ForeColor = RenletroPaletteTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Every status change is forwarded, so a host can mirror the text elsewhere.
            _statusLabel.TextChanged += (sender, args) => StatusChanged?.Invoke(_statusLabel.Text);
            root.Controls.Add(_statusLabel, 0, 2);

            Controls.Add(root);

            _catalogWaitTimer = new Timer { Interval = 250 };
            _catalogWaitTimer.Tick += (sender, args) => TryLoadPrefetchedCatalog();

            // Catalog loading waits for Load, when the control has a window handle that
            // CompleteOnUi needs in order to post results back.
            Load += (sender, args) => LoadInitialCatalog();
        }

        public TranslatorModelCatalog Catalog => _catalog;
        /// <summary>
        /// A null catalog and a null selection both compare as an empty string, so an empty pick
        /// against the server default counts as no change.
        /// </summary>
        public bool HasPendingChanges => !string.Equals(_pendingModel, _catalog?.SelectedModel ?? "", StringComparison.Ordinal);

        /// <summary>
        /// Resetting the refresh button's colors lets it inherit again after a light theme set them
        /// explicitly.
        /// </summary>
        public void ApplyTheme()
        {
            _lightTheme = false;
            BackColor = RenletroPaletteTheme.Surface;
            ForeColor = RenletroPaletteTheme.TextPrimary;
            _modelsPanel.BackColor = RenletroPaletteTheme.Surface;
            _statusLabel.ForeColor = RenletroPaletteTheme.TextSecondary;
            _refreshButton.ResetBackColor();
            _refreshButton.ResetForeColor();
            ApplyCardTheme();
        }

        public void ApplyLightTheme()
        {
            _lightTheme = true;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(35, 35, 35);
            _modelsPanel.BackColor = Color.White;
            _statusLabel.ForeColor = Color.FromArgb(95, 95, 95);
            _refreshButton.BackColor = Color.White;
            _refreshButton.ForeColor = Color.FromArgb(35, 35, 35);
            ApplyCardTheme();
        }

        /// <summary>
        /// Restyles every card for the current palette, marking the one whose Tag equals the
        /// pending pick rather than the saved selection.
        /// </summary>
        private void ApplyCardTheme()
        {
            foreach (Control control in _modelsPanel.Controls)
            {
                if (!(control is Button button))
                    continue;
                RenletroPaletteModelCardStyle.Apply(
                    button,
                    string.Equals(_pendingModel, button.Tag as string ?? "", StringComparison.Ordinal),
                    _lightTheme);
            }
        }

        /// <summary>
        /// Cards and icons are sized for the DPI when they are made, so they are made again.
        /// </summary>
        public void UpdateDpi()
        {
            // With no catalog there are no cards to rebuild.
            if (_catalog != null)
                RenderCatalog();
        }

        /// <summary>
        /// A null catalog is ignored, so the current list stays. While a request is outstanding,
        /// the user's pending pick is kept. The view renders at once when it has no handle yet or
        /// is already on the UI thread, and otherwise posts the render to the UI thread.
        /// </summary>
        public void SetCatalog(TranslatorModelCatalog catalog)
        {
            if (catalog == null) return;
            _catalog = catalog;
            if (!_busy)
                _pendingModel = catalog.SelectedModel ?? "";
            if (!IsHandleCreated || !InvokeRequired)
            {
                RenderCatalog();
                return;
            }
            BeginInvoke(new Action(RenderCatalog));
        }

        /// <summary>
        /// Returns true when there is nothing to save or the service accepted the request; the
        /// outcome then arrives later through OnModelSetCompleted. Returns false when this view is
        /// busy or the service refuses, and in the refusal case the button and status are restored.
        /// </summary>
        public bool CommitSelection()
        {
            if (!HasPendingChanges)
                return true;
            if (_busy)
                return false;

            _busy = true;
            _refreshButton.Enabled = false;
            _statusLabel.Text = "正在保存模型设置…";

            if (_service.RequestSetModel(_pendingModel, OnModelSetCompleted))
                return true;

            _busy = false;
            _refreshButton.Enabled = true;
            _statusLabel.Text = "模型服务当前忙碌，请稍后重试。";
            return false;
        }

        /// <summary>
        /// The catalog passed in is used when it has models. Otherwise, if the service is busy, the
        /// view polls. If neither applies, it requests its own refresh.
        /// </summary>
        private void LoadInitialCatalog()
        {
            if (_catalog != null && _catalog.Models.Count > 0)
            {
                RenderCatalog();
                _statusLabel.Text = "已加载模型列表。";
                return;
            }

            if (_service.IsBusy)
            {
                _refreshButton.Enabled = false;
                _statusLabel.Text = "正在读取模型列表…";
                _catalogWaitTimer.Start();
                return;
            }

            RefreshModels();
        }

        private void TryLoadPrefetchedCatalog()
        {
            TranslatorModelCatalog catalog = ModelInfoPathResolver.Read();
            // A catalog is accepted only when it has models and no error text. Anything else keeps
            // the timer running.
            if (catalog != null && catalog.Models.Count > 0 && string.IsNullOrWhiteSpace(catalog.Error))
            {
                _catalogWaitTimer.Stop();
                _busy = false;
                _refreshButton.Enabled = true;
                // With no pick of the user's own, the cards show the saved selection.
                if (!HasPendingChanges)
                    _pendingModel = catalog.SelectedModel ?? "";
                _catalog = catalog;
                RenderCatalog();
                _statusLabel.Text = "已加载模型列表。";
                return;
            }

            // Once the service is idle and no usable catalog has appeared, polling stops and this
            // view asks for its own refresh.
            if (!_service.IsBusy)
            {
                _catalogWaitTimer.Stop();
                _busy = false;
                _refreshButton.Enabled = true;
                RefreshModels();
            }
        }

        private void RefreshModels()
        {
            if (_busy) return;
            // Stopping the poll first keeps a timer tick from overlapping the refresh this view is
            // about to start.
            _catalogWaitTimer.Stop();
            _busy = true;
            _refreshButton.Enabled = false;
            _statusLabel.Text = "正在读取模型列表…";
            if (!_service.RequestRefresh(OnRefreshCompleted))
            {
                _busy = false;
                _refreshButton.Enabled = true;
                // When the service refuses because it is busy, the view falls back to polling.
                // Otherwise it shows a retry message.
                _statusLabel.Text = _service.IsBusy ? "正在等待模型列表更新…" : "模型服务当前忙碌，请稍后重试。";
                if (_service.IsBusy)
                    _catalogWaitTimer.Start();
            }
        }

        /// <summary>
        /// Picking only updates the pending model and the card styles. Saving happens in
        /// CommitSelection.
        /// </summary>
        private void SelectModel(string model, TranslatorModelOption option)
        {
            if (_busy) return;

            // The default card has no option and never asks for confirmation. High-multiplier
            // models ask first, with No as the default button, and any answer but Yes leaves the
            // pick unchanged.
            if (option != null && RequiresConfirmation(option))
            {
                DialogResult confirm = MessageBox.Show(
                    FindForm(),
                    "当前选择的是 " + option.RateText + " 模型：" + option.Title + "。\n\n" +
                    "该模型可能快速消耗额度，是否切换到此模型？",
                    "确认高倍率模型",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (confirm != DialogResult.Yes) return;
            }

            _pendingModel = model ?? "";
            UpdateSelectedModelVisuals();
            _statusLabel.Text = "已选择模型，点击保存后生效。";
        }

        /// <summary>
        /// CompleteOnUi always posts its work to the UI thread, so these two callbacks may be
        /// invoked from any thread.
        /// </summary>
        private void OnRefreshCompleted(TranslatorModelCatalog catalog, string error)
        {
            CompleteOnUi(catalog, error, false);
        }

        private void OnModelSetCompleted(TranslatorModelCatalog catalog, string error)
        {
            CompleteOnUi(catalog, error, true);
        }

        private void CompleteOnUi(TranslatorModelCatalog catalog, string error, bool setting)
        {
            // BeginInvoke needs a live window handle, so results that arrive after close or before
            // creation are dropped.
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new Action(() =>
            {
                _busy = false;
                _refreshButton.Enabled = true;
                if (catalog != null)
                {
                    // HasPendingChanges is checked against the old catalog before the new one is
                    // adopted. Example: pending "a", old saved "a", new saved "b" means no unsaved
                    // pick, so the pending value becomes "b". With pending "c", the user's pick
                    // survives.
                    if (!HasPendingChanges)
                        _pendingModel = catalog.SelectedModel ?? "";
                    _catalog = catalog;
                }

                // On error, the status shows the message. A failed save raises ModelCommitFailed
                // and leaves the cards as they are, while a failed refresh rebuilds from whatever
                // catalog is now held.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    _statusLabel.Text = error;
                    if (setting)
                        ModelCommitFailed?.Invoke(error);
                    if (!setting)
                        RenderCatalog();
                    return;
                }

                if (setting)
                {
                    // After a successful save, the pending pick is synced to the saved selection,
                    // so HasPendingChanges becomes false.
                    _pendingModel = _catalog?.SelectedModel ?? "";
                    UpdateSelectedModelVisuals();
                }
                else
                {
                    RenderCatalog();
                }

                _statusLabel.Text = setting ? "模型设置已保存。" : "模型列表已更新。";
                if (setting)
                    ModelChanged?.Invoke(_catalog);
            }));
            }
            catch (InvalidOperationException)
            {
                // Control was closed between IsDisposed check and BeginInvoke.
            }
        }

        private void RenderCatalog()
        {
            _modelsPanel.SuspendLayout();
            try
            {
                // Buttons are disposed, which removes them, before their icons are disposed, so no
                // visible button paints with a disposed image.
                _toolTip.RemoveAll();
                // Disposing a child removes it from the collection, so index 0 is always the next
                // button until the panel is empty.
                while (_modelsPanel.Controls.Count > 0)
                    _modelsPanel.Controls[0].Dispose();
                DisposeIcons();
                // Rows are reset so that AddModelButton recreates one AutoSize row per pair of
                // cards.
                _modelsPanel.RowStyles.Clear();
                _modelsPanel.RowCount = 0;

                if (_catalog == null)
                {
                    _statusLabel.Text = "模型列表暂不可用。";
                    return;
                }

                // The server-default card is added first, so it always occupies the top-left cell
                // with an empty Tag.
                AddModelButton(null, "", null);
                // A null model list is treated as empty, leaving only the default card.
                foreach (TranslatorModelOption option in _catalog.Models ?? new List<TranslatorModelOption>())
                    AddModelButton(option.Title, option.Model, option);
            }
            finally
            {
                _modelsPanel.ResumeLayout(true);
            }
        }

        private void AddModelButton(string text, string model, TranslatorModelOption option)
        {
            bool selected = string.Equals(_pendingModel, model, StringComparison.Ordinal);
            // The minimum height of 104 and the icon box of 48 go through RenletroPaletteDpi.Scale
            // for this control, which is why UpdateDpi rebuilds the cards.
            var button = new Button
            {
                BackColor = RenletroPaletteTheme.Surface,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(4),
                MinimumSize = new Size(0, RenletroPaletteDpi.Scale(this, 104)),
                Padding = new Padding(8),
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = model,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                UseCompatibleTextRendering = false
            };
            // AccessibleName must be set before Apply, because Apply builds the visible text from
            // it. _catalog is non-null here, since RenderCatalog returns early without one.
            button.AccessibleName = RenletroPaletteModelCardStyle.FormatText(option, _catalog.DefaultModel);
            RenletroPaletteModelCardStyle.Apply(button, selected, _lightTheme);

            // The icon is recorded in _icons so that the next rebuild or Dispose can release it.
            Image icon = RenletroPaletteModelIconLoader.LoadScaled(option, RenletroPaletteDpi.Scale(this, 48));
            if (icon != null)
            {
                _icons.Add(icon);
                button.Image = icon;
                button.ImageAlign = ContentAlignment.MiddleLeft;
            }

            _toolTip.SetToolTip(button, RenletroPaletteModelCardStyle.GetTooltip(option));
            // The Tag is read at click time, and the option is captured for the confirmation
            // check.
            button.Click += (sender, args) => SelectModel((string)button.Tag, option);

            // The grid cell comes from the number of cards already added. For example, index 5
            // gives row 2, column 1. A new AutoSize row is added whenever an index starts a row
            // that does not exist yet.
            int index = _modelsPanel.Controls.Count;
            int row = index / 2;
            int col = index % 2;
            if (_modelsPanel.RowCount <= row)
            {
                _modelsPanel.RowCount = row + 1;
                _modelsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            _modelsPanel.Controls.Add(button, col, row);
        }

        /// <summary>
        /// Only restyles the existing cards, so a pick or save keeps the current buttons and icons
        /// instead of rebuilding them.
        /// </summary>
        private void UpdateSelectedModelVisuals()
        {
            foreach (Control control in _modelsPanel.Controls)
            {
                if (!(control is Button button))
                    continue;
                RenletroPaletteModelCardStyle.Apply(
                    button,
                    string.Equals(_pendingModel, button.Tag as string ?? "", StringComparison.Ordinal),
                    _lightTheme);
            }
        }

        private void DisposeIcons()
        {
            foreach (Image icon in _icons)
                icon.Dispose();
            _icons.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The poll timer is stopped so that no tick touches the view after disposal.
                _catalogWaitTimer?.Stop();
                _toolTip.Dispose();
                DisposeIcons();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Parses the multiplier with the invariant culture, and confirmation is required at 10 or
        /// more. For example, "10" and "1,000" require it, while "9.5", an empty value or "x10" do
        /// not, because a failed parse counts as no confirmation.
        /// </summary>
        private static bool RequiresConfirmation(TranslatorModelOption option)
        {
            string text = (option.QuotaMultiplier ?? "").Trim();
            return decimal.TryParse(
                       text,
                       System.Globalization.NumberStyles.Number,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out decimal value) &&
                value >= 10m;
        }

        private sealed class SmoothTableLayoutPanel : TableLayoutPanel
        {
            public SmoothTableLayoutPanel()
            {
                // Painting everything in WM_PAINT with double buffering reduces flicker while the
                // grid scrolls or is rebuilt.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }
        }
    }
}
