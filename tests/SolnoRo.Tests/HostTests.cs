/*
 * Drives the host in-process with the plug-in loaded, using commands and the palette's own
 * controls on the UI thread. A single HostSession is shared by every test in HostTests, so the
 * open drawing, the palette, the saved settings and the language catalog carry over from one test
 * to the next. Tests therefore re-open a drawing or put a box back where they depend on that
 * state. The private helpers find the palette form by its title and read its texts, buttons and
 * history rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using SolnoRo.Config;
using SolnoRo.Core;
using SolnoRo.Palette;
using Xunit;

namespace SolnoRo.Tests
{
    /// <summary>
    /// The host stand-in with the built plug-in loaded and a copy of a sample drawing open, over a
    /// copy of the translator stand-in.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Captured before the plug-in loads, because loading replaces the catalog's target
        /// languages (the palette test checks this); Dispose puts it back.
        /// </summary>
        private readonly IList<TranslationLanguageOption> _languages = TranslationLanguageCatalog.TargetLanguages;

        public HostSession()
        {
            Runtime = new TestRuntime();
            Drawing = Runtime.CopyDrawing("plan-a.dwg");
            OtherDrawing = Runtime.CopyDrawing("notes-b.dwg");
            // Plug-in loading and opening the drawing run through Ui.Run, as every host call in
            // these tests does.
            Ui.Run(() =>
            {
                HostProgram.LoadPlugin(typeof(RenletroPlugin).Assembly.Location);
                HostProgram.Execute("OPEN " + Drawing);
            });
        }

        internal TestRuntime Runtime { get; }
        internal string Drawing { get; }
        internal string OtherDrawing { get; }

        public void Dispose()
        {
            Ui.Run(HostProgram.Terminate);
            TranslationLanguageCatalog.SetTargetLanguages(_languages);
            Runtime.Dispose();
        }
    }

    public class HostTests : IClassFixture<HostSession>
    {
        private readonly HostSession _session;

        public HostTests(HostSession session)
        {
            _session = session;
            // xUnit builds this class once for each test, so Use runs before every test over the
            // same shared session.
            session.Runtime.Use();
        }

        [Fact]
        public void PaletteCommandsShowHideAndToggleThePalette()
        {
            Ui.Run(() =>
            {
                HostProgram.Execute("RENLETRO_PALETTE");
                Form palette = Palette();
                Assert.True(palette.Visible);
                Assert.Equal("示例ACAD翻译 v0.3.0", palette.Text);
                HostProgram.Execute("RENLETRO_PALETTE_HIDE");
                Assert.False(palette.Visible);
                HostProgram.Execute("RENLETRO_PALETTE_TOGGLE");
                Assert.True(palette.Visible);
                // Loading asked the translator stand-in for its languages, which have no Portuguese.
                Ui.Pump(() => TranslationLanguageCatalog.TargetLanguages.All(l => l.Code != "pt"), 30, "语言列表");
            });
        }

        [Fact]
        public void TranslationIsRefusedUnpaidThenWrittenOnceABalanceIsSetAndBothRunsAreListed()
        {
            Ui.Run(() =>
            {
                // Opened again because an earlier test on the shared session may have left the
                // other drawing active.
                HostProgram.Execute("OPEN " + _session.Drawing);
                HostProgram.Execute("RENLETRO_PALETTE");
                // This is the palette's only check box, the apply-mode box; the apply-mode test
                // sees user_location saved when it is unchecked, so checking it here selects a
                // different mode.
                Controls().OfType<CheckBox>().Single().Checked = true;
                SignIn();
                HostProgram.Execute("RENLETRO_TRANSLATE");
                // The first run is refused for lack of balance, and the refusal goes into the
                // history file resolved from the drawing's path; index 0 there is the newest
                // entry.
                Ui.Pump(() => Texts().Contains("翻译失败：余额不足"), 30, "余额不足");
                string history = TranslationHistoryPathResolver.Resolve(_session.Drawing, RenletroLogRootResolver.Resolve());
                Assert.Equal("余额不足", TranslationHistoryReader.Read(history, 5)[0].Error);

                // The stand-in's account server: only a test sets a balance.
                string account = Path.Combine(_session.Runtime.Data, "account.json");
                // Only the number is replaced, and the pattern allows spaces after the colon, so
                // the file's other fields stay as they were.
                File.WriteAllText(account, Regex.Replace(File.ReadAllText(account), "\"available_chars\": *\\d+", "\"available_chars\": 1000"));
                HostProgram.Execute("RENLETRO_TRANSLATE");
                Ui.Pump(() => File.ReadAllText(_session.Drawing).Contains("一层平面图\\P[en] 一层平面图"), 30, "译文写入图纸");
                Assert.True(TranslationHistoryReader.Read(history, 5)[0].Ok);
                // The expected 967 is the 1000 set above less what this run used.
                Ui.Pump(() => Texts().Any(t => t.EndsWith("额度：967字", StringComparison.Ordinal)), 30, "账户额度");
                // The apply button stays disabled once the translation has been written.
                Assert.False(Controls().OfType<Button>().Single(b => (string)b.Tag == "apply").Enabled);

                // Rows are listed newest first: the success, then the earlier refusal.
                Ui.Pump(() => HistoryRows().Length == 2, 30, "翻译记录");
                Assert.Contains("  成功  ", HistoryRows()[0]);
                Assert.EndsWith("余额不足", HistoryRows()[1], StringComparison.Ordinal);
                // History belongs to each drawing, so the other drawing shows a single placeholder
                // row.
                HostProgram.Execute("OPEN " + _session.OtherDrawing);
                Assert.Equal(new[] { "暂无翻译记录" }, HistoryRows());
            });
        }

        [Fact]
        public void ApplyModeBoxIsSavedAndPutBackWhenTheSaveFails()
        {
            Ui.Run(() =>
            {
                HostProgram.Execute("RENLETRO_PALETTE");
                CheckBox box = Controls().OfType<CheckBox>().Single();
                box.Checked = false;
                Assert.Contains("\"apply_mode\":\"user_location\"", File.ReadAllText(Path.Combine(_session.Runtime.Data, "settings.json")));

                // A directory with the settings file's name plus .tmp makes the next save fail.
                string blocker = Path.Combine(_session.Runtime.Data, "settings.json.tmp");
                Directory.CreateDirectory(blocker);
                box.Checked = true;
                Directory.Delete(blocker);
                // The failed save put the box back to unchecked and showed a message.
                Assert.False(box.Checked);
                Assert.Contains("应用方式保存失败", Texts());
                // The box is checked again after the directory is gone, so the save succeeds and
                // the later tests find the box checked with settings saved.
                box.Checked = true;
            });
        }

        [Fact]
        public void PaletteFollowsTheThemeAndTheActiveDrawing()
        {
            Ui.Run(() =>
            {
                HostProgram.Execute("RENLETRO_PALETTE");
                Control page = Palette().Controls[0];
                // COLORTHEME 1 gives the light background and 0 gives the dark one.
                HostProgram.Execute("SETVAR COLORTHEME 1");
                Assert.Equal(Color.FromArgb(242, 242, 242), page.BackColor);
                HostProgram.Execute("SETVAR COLORTHEME 0");
                Assert.Equal(Color.FromArgb(59, 68, 83), page.BackColor);

                // The palette shows the active drawing's path, and that path follows each OPEN.
                HostProgram.Execute("OPEN " + _session.OtherDrawing);
                Assert.Contains(Texts(), t => t.EndsWith("notes-b.dwg", StringComparison.Ordinal));
                HostProgram.Execute("OPEN " + _session.Drawing);
                Assert.Contains(Texts(), t => t.EndsWith("plan-a.dwg", StringComparison.Ordinal));
            });
        }

        [Fact]
        public void DetailsOpensTheAccountPage()
        {
            string pages = Path.Combine(_session.Runtime.Root, "pages.txt");
            // The variable names a file that receives the opened address; the test reads that file
            // only after Ui.Run returns.
            Environment.SetEnvironmentVariable("RENLETRO_OPENED_PAGES", pages);
            Ui.Run(() =>
            {
                HostProgram.Execute("RENLETRO_PALETTE");
                SignIn();
                Controls().OfType<Button>().Single(b => (string)b.Tag == "details").PerformClick();
                Assert.Contains("已打开网页", Texts());
                Ui.Pump(() => File.Exists(pages), 30, "浏览器");
            });
            Assert.Equal("https://account.example.com/solnoro", File.ReadAllText(pages).Trim());
        }

        /// <summary>
        /// Clicks the account line's sign-in until the account shows; the first refresh of the
        /// account may still be running, and sign-in waits for it.
        /// </summary>
        private static void SignIn()
        {
            Ui.Pump(() =>
            {
                // Signing in is done once a line starting with the UID label appears.
                if (Texts().Any(t => t.StartsWith("UID：", StringComparison.Ordinal))) return true;
                Button login = Controls().OfType<Button>().SingleOrDefault(b => (string)b.Tag == "login" && b.Visible);
                // The button is not clicked while the opening-login status is shown, so a pending
                // sign-in is not started twice.
                if (login != null && !Texts().Contains("正在打开登录页面")) login.PerformClick();
                return false;
            }, 30, "登录");
        }

        private static Form Palette()
        {
            // Single throws unless exactly one open form has a title with the palette's prefix.
            return Application.OpenForms.Cast<Form>().Single(f => f.Text.StartsWith("示例ACAD翻译", StringComparison.Ordinal));
        }

        private static IEnumerable<Control> Controls()
        {
            return Ui.All(Palette());
        }

        /// <summary>The rows of the palette's history list, as they are drawn.</summary>
        private static string[] HistoryRows()
        {
            ListBox list = Ui.All(Controls().OfType<RenletroPaletteControl>().Single().HistoryView).OfType<ListBox>().Single();
            // Items are read through their Text property by reflection, so their type is never
            // named here.
            return list.Items.Cast<object>().Select(item => (string)item.GetType().GetProperty("Text").GetValue(item)).ToArray();
        }

        private static string[] Texts()
        {
            // The text reading is shared with PaletteTests.
            return PaletteTests.Texts(Palette());
        }
    }
}
