/*
 * A small account bar that shows a label with login or quota text, next to one button. Callers
 * drive it through SetLoading and SetState, which pick the label text and set the button's
 * caption, key and visibility. A click raises ActionRequested with the key last stored in the
 * button's Tag ("login" or "details"), so the handler learns which action the current state
 * offers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteUserInfoView : UserControl
    {
        private readonly Label _accountLabel;
        private readonly Button _accountActionButton;

        public event Action<string> ActionRequested;

        public RenletroPaletteUserInfoView()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Font must be set before CreateLabel and CreateLinkButton run, because both size
            // their controls from this control's Font.
            Font = RenletroPaletteTheme.CreateUiFont(9F);
            BackColor = RenletroPaletteTheme.Surface;
            Dock = DockStyle.Fill;
            Padding = new Padding(7, 1, 7, 1);

            _accountLabel = CreateLabel("正在读取账户信息…");
            _accountActionButton = CreateLinkButton();

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = RenletroPaletteTheme.Surface,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                RowCount = 1
            };
            // The label takes all remaining width, and the button column grows to fit the button.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.Controls.Add(_accountLabel, 0, 0);
            layout.Controls.Add(_accountActionButton, 1, 0);
            Controls.Add(layout);
            SetAccountAction("登录", "login", visible: false);
            // The loading text is passed as Error, so SetState shows it on the label when the
            // state is neither confirming nor logged in.
            SetState(new UserInfoState { Error = "正在读取账户信息…" });
        }

        public void SetLoading()
        {
            _accountLabel.Text = "正在读取账户信息…";
            SetAccountAction("登录", "login", visible: false);
        }

        public void SetState(UserInfoState state)
        {
            // A null state is shown as logged out, with "未登录" on the label and the login button
            // visible.
            state = state ?? new UserInfoState { Error = "未登录" };
            // The confirming status is checked before LoggedIn, so it wins even for a logged-in
            // state, and it hides the button.
            if (state.Status == "login_confirming")
            {
                _accountLabel.Text = "登录信息确认中…";
                SetAccountAction("登录", "login", visible: false);
                return;
            }

            if (state.LoggedIn)
            {
                var uid = string.IsNullOrWhiteSpace(state.Uid) ? "未知" : state.Uid;
                // "quota_loading" wins over any stored value. Otherwise "N0" formats with the
                // current culture's group separators, for example 12345 becomes "12,345字" under a
                // comma-grouping culture.
                var quota = state.Status == "quota_loading" ? "额度查询中…" :
                    state.AvailableChars.HasValue ? state.AvailableChars.Value.ToString("N0") + "字" : "暂不可用";
                _accountLabel.Text = "UID：" + uid + "   额度：" + quota;
                SetAccountAction("详情", "details", visible: true);
                return;
            }

            _accountLabel.Text = string.IsNullOrWhiteSpace(state.Error) ? "未登录" : state.Error;
            SetAccountAction("登录", "login", visible: true);
        }

        private Label CreateLabel(string text)
        {
            // The label uses an 8.25 pt font of the control's family, but its minimum height comes
            // from the control's own Font height plus 4.
            var label = new Label
            {
                AutoEllipsis = true,
                AutoSize = false,
                BackColor = RenletroPaletteTheme.Surface,
                Dock = DockStyle.Fill,
                Font = new Font(Font.FontFamily, 8.25F),
                MinimumSize = new Size(0, Font.Height + 4),
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            RenletroPaletteTheme.StyleLabel(label);
            return label;
        }

        private Button CreateLinkButton()
        {
            var button = new Button
            {
                AutoSize = false,
                BackColor = RenletroPaletteTheme.SecondaryButtonBackground,
                Height = Font.Height + 14,
                FlatStyle = FlatStyle.Flat,
                Font = RenletroPaletteTheme.CreateUiFont(9F),
                ForeColor = RenletroPaletteTheme.SecondaryButtonForeground,
                UseCompatibleTextRendering = false,
                Margin = new Padding(2),
                Padding = new Padding(8, 0, 8, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false
            };
            // The size settings below come after StyleButton, so they are what the button ends up
            // with.
            RenletroPaletteTheme.StyleButton(button, primary: false);
            button.AutoSize = true;
            button.Height = button.Font.Height + 14;
            button.MinimumSize = new Size(88, button.Height);
            button.FlatAppearance.BorderColor = RenletroPaletteTheme.Border;
            button.FlatAppearance.BorderSize = 1;
            // Tag is read at click time, so the key sent is whichever one SetAccountAction stored
            // last.
            button.Click += delegate { ActionRequested?.Invoke((string)button.Tag); };
            return button;
        }

        private void SetAccountAction(string text, string key, bool visible)
        {
            _accountActionButton.Text = text;
            _accountActionButton.Tag = key;
            _accountActionButton.Visible = visible;
            // The width is the text width plus 24, with a floor of 88. For example, text 40 px
            // wide gives 64, which is raised to 88.
            var width = TextRenderer.MeasureText(text, _accountActionButton.Font).Width + 24;
            var height = _accountActionButton.Font.Height + 14;
            _accountActionButton.MinimumSize = new Size(Math.Max(88, width), height);
            _accountActionButton.Size = new Size(Math.Max(88, width), height);
            _accountActionButton.AutoSize = true;
            // Asking the parent to redo its layout lets an auto-sized container pick up the
            // button's new size and visibility.
            if (Parent != null)
            {
                Parent.PerformLayout();
            }
        }
    }
}
