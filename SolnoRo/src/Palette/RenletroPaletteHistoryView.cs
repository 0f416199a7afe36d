/*
 * Shows a titled, owner-drawn list of translation history entries for the current drawing.
 * SetRecords replaces the items with small display wrappers. Each wrapper carries the formatted
 * text plus success and empty flags, or there is a single placeholder when nothing is available.
 * DrawRecord paints each row from those flags: a coloured bar on the left edge and ellipsised
 * text. FormatRecord builds the one-line summary shown for each record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteHistoryView : UserControl
    {
        private readonly ListBox _list;

        public RenletroPaletteHistoryView()
        {
            Dock = DockStyle.Fill;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = RenletroPaletteTheme.CreateUiFont(9F, FontStyle.Regular);
            MinimumSize = new Size(0, 90);
            BackColor = RenletroPaletteTheme.Surface;
            ForeColor = RenletroPaletteTheme.TextPrimary;
            Padding = new Padding(8, 5, 8, 5);

            Label title = new Label
            {
                AutoSize = true,
                BackColor = RenletroPaletteTheme.Surface,
                Dock = DockStyle.Top,
                Font = RenletroPaletteTheme.CreateUiFont(9F, FontStyle.Regular),
                Text = "当前图纸翻译记录"
            };
            RenletroPaletteTheme.StyleLabel(title, false);

            Label subtitle = new Label
            {
                AutoSize = true,
                BackColor = RenletroPaletteTheme.Surface,
                Dock = DockStyle.Top,
                Font = RenletroPaletteTheme.CreateUiFont(9F, FontStyle.Regular),
                Text = "最近 5 次任务"
            };
            RenletroPaletteTheme.StyleLabel(subtitle, true);

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                Font = RenletroPaletteTheme.CreateUiFont(9F, FontStyle.Regular),
                HorizontalScrollbar = false,
                ItemHeight = Math.Max(34, Font.Height + 16)
            };
            RenletroPaletteTheme.StyleList(_list);
            _list.DrawItem += DrawRecord;

            // WinForms docks controls from the last added to the first. The title is added last,
            // so it takes the top edge, the subtitle sits beneath it, and the filling list gets
            // the remaining space.
            Controls.Add(_list);
            Controls.Add(subtitle);
            Controls.Add(title);
        }

        public void SetRecords(IReadOnlyList<TranslationHistoryRecord> records)
        {
            // Repainting is suspended while the items are rebuilt. The finally block makes sure
            // EndUpdate also runs on the early return for the placeholder.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                if (records == null || records.Count == 0)
                {
                    // Null and empty input both produce one placeholder flagged as empty. The list
                    // is therefore never blank, and DrawRecord paints this row in the secondary
                    // colour.
                    _list.Items.Add(new HistoryDisplayItem("暂无翻译记录", false, true));
                    return;
                }

                foreach (TranslationHistoryRecord record in records)
                    _list.Items.Add(new HistoryDisplayItem(FormatRecord(record), record.Ok, false));
            }
            finally
            {
                _list.EndUpdate();
            }
        }

        private void DrawRecord(object sender, DrawItemEventArgs args)
        {
            // The draw event can report an index of -1 or an index outside the items, and nothing
            // is drawn for those.
            if (args.Index < 0 || args.Index >= _list.Items.Count)
                return;

            // SetRecords adds only HistoryDisplayItem objects, so this cast holds.
            HistoryDisplayItem item = (HistoryDisplayItem)_list.Items[args.Index];
            bool selected = (args.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (SolidBrush brush = new SolidBrush(selected ? RenletroPaletteTheme.SelectionBackground : RenletroPaletteTheme.Surface))
                args.Graphics.FillRectangle(brush, args.Bounds);

            // The 3-pixel mark uses the secondary colour for the placeholder, Success for a
            // successful task and Danger for a failed one.
            using (SolidBrush markBrush = new SolidBrush(item.IsEmpty ? RenletroPaletteTheme.TextSecondary : (item.Ok ? RenletroPaletteTheme.Success : RenletroPaletteTheme.Danger)))
                args.Graphics.FillRectangle(markBrush, args.Bounds.X, args.Bounds.Y, 3, args.Bounds.Height);

            Color color = selected ? RenletroPaletteTheme.SelectionForeground : (item.IsEmpty ? RenletroPaletteTheme.TextSecondary : RenletroPaletteTheme.TextPrimary);
            // The text starts 10 pixels in, which clears the 3-pixel mark. It is inset 9 pixels
            // from the top and 10 pixels shorter than the row, so a 34-pixel row gives a 24-pixel
            // text area, and the text is centred vertically inside it.
            Rectangle textBounds = new Rectangle(args.Bounds.X + 10, args.Bounds.Y + 9, args.Bounds.Width - 14, args.Bounds.Height - 10);
            TextRenderer.DrawText(args.Graphics, item.Text, args.Font, textBounds, color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            args.DrawFocusRectangle();
        }

        private static string FormatRecord(TranslationHistoryRecord record)
        {
            string status = record.Ok ? "成功" : "失败";
            string model = string.IsNullOrWhiteSpace(record.Model) ? "默认模型" : record.Model;
            // The summary joins creation time, status word, source character count and model,
            // separated by two spaces. A blank model becomes a default label. For a failed record
            // that has error text, the error is appended after two more spaces.
            string summary = string.Format("{0}  {1}  {2}字  {3}", record.CreatedAt, status, record.SourceCharCount, model);
            if (!record.Ok && !string.IsNullOrWhiteSpace(record.Error))
                return summary + "  " + record.Error;
            return summary;
        }

        /// <summary>
        /// Wraps a list row so that the drawing code can choose colours without reparsing the text.
        /// </summary>
        private sealed class HistoryDisplayItem
        {
            public HistoryDisplayItem(string text, bool ok, bool empty)
            {
                Text = text;
                Ok = ok;
                IsEmpty = empty;
            }

            public string Text { get; private set; }
            public bool Ok { get; private set; }
            public bool IsEmpty { get; private set; }
        }
    }
}
