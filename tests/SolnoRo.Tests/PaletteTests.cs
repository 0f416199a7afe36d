/*
 * Exercises the palette's settings, model and status code against a per-test translator runtime.
 * Every WinForms step runs on the shared UI thread through Ui.Run, and Ui.Pump polls wherever a
 * result arrives asynchronously. Each test builds a TestRuntime first, so settings.json and
 * palette-status.json are read and written in that runtime's data folder. The batch line given to
 * the runtime decides whether the translator call succeeds or exits with a code. Controls are
 * found by walking the tree with Ui.All and matched by Tag against model names or by Text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolnoRo.Core;
using SolnoRo.Interop;
using SolnoRo.Palette;
using Xunit;

namespace SolnoRo.Tests
{
    public class PaletteTests
    {
        [Fact]
        public void SettingsAreSavedAndAFailedSaveKeepsTheState()
        {
            using (var runtime = new TestRuntime("exit 0", flat: true))
            {
                var controller = new RenletroPaletteSettingsController();
                int changes = 0;
                // Counts StateChanged events: the final check needs exactly one event from the
                // successful combined save and none from the failed one.
                controller.StateChanged += state => changes++;
                var settings = new TranslationSettings { TargetLanguage = "JA", OutputMode = "TRANSLATED_ONLY", LineSpacingFactor = 1.2 };
                // Language and output mode go in upper case; the reload below shows they are
                // stored normalized, with "JA" coming back as "ja" and the output mode as the
                // TranslatedOnlyOutputMode constant.
                Assert.True(controller.SetTranslationAndApplyMode(settings, TranslationApplyMode.UserLocation));
                Assert.True(File.Exists(Path.Combine(runtime.Data, "settings.json")));

                // A fresh controller reads settings.json from disk, so these checks see what was
                // persisted and not the first controller's memory.
                RenletroPaletteSettingsState reloaded = new RenletroPaletteSettingsController().State;
                Assert.Equal("ja", reloaded.Translation.TargetLanguage);
                Assert.Equal(TranslationSettings.TranslatedOnlyOutputMode, reloaded.Translation.OutputMode);
                Assert.Equal(1.2, reloaded.Translation.LineSpacingFactor);
                Assert.Equal(TranslationApplyMode.UserLocation, reloaded.ApplyMode);

                // A folder where the save writes its temporary file makes the save fail.
                Directory.CreateDirectory(Path.Combine(runtime.Data, "settings.json.tmp"));
                Assert.False(controller.SetApplyMode(TranslationApplyMode.OriginalLocation));
                // The rejected change leaves the in-memory apply mode at UserLocation instead of
                // moving it to OriginalLocation.
                Assert.Equal(TranslationApplyMode.UserLocation, controller.State.ApplyMode);
                Assert.Equal(1, changes);
            }
        }

        [Fact]
        public void SettingsDialogSavesTheModelWithTheOtherSettings()
        {
            using (var runtime = new TestRuntime())
            using (var service = new RenletroModelService())
            {
                // Seeds the saved model, which the dialog must still show as selected after its
                // own catalog refresh. With no batch line given, the runtime holds the translator
                // files copied from stubs.
                File.WriteAllText(Path.Combine(runtime.Data, "settings.json"), "{\"selected_model\":\"ds-r1\"}");
                var controller = new RenletroPaletteSettingsController();
                Ui.Run(() =>
                {
                    var dialog = new RenletroPaletteSettingsDialog(service, controller);
                    dialog.Show();
                    // Pumps messages for up to 30 seconds until the refreshed catalog has produced
                    // a button tagged glm-4-flash.
                    Ui.Pump(() => Ui.All(dialog).OfType<Button>().Any(b => (string)b.Tag == "glm-4-flash"), 30, "模型列表");
                    // The catalog came with the dialog's own refresh, and the saved model is marked.
                    Assert.StartsWith("✓", Ui.All(dialog).OfType<Button>().Single(b => (string)b.Tag == "ds-r1").Text);
                    Assert.Equal(Color.FromArgb(245, 245, 245), Ui.All(dialog).OfType<Button>().Single(b => b.Text == "取消").BackColor);
                    Ui.All(dialog).OfType<Button>().Single(b => (string)b.Tag == "glm-4-flash").PerformClick();
                    // Unchecking the dialog's only check box is what yields UserLocation as the
                    // apply mode asserted after the dialog closes.
                    Ui.All(dialog).OfType<CheckBox>().Single().Checked = false;
                    Ui.All(dialog).OfType<Button>().Single(b => b.Text == "确定").PerformClick();
                    // Waiting for IsDisposed makes the assertions below run only after the confirm
                    // click has closed the dialog.
                    Ui.Pump(() => dialog.IsDisposed, 30, "保存设置");
                });
                Assert.Equal("glm-4-flash", controller.State.ModelCatalog.SelectedModel);
                Assert.Equal(TranslationApplyMode.UserLocation, controller.State.ApplyMode);
                string settings = File.ReadAllText(Path.Combine(runtime.Data, "settings.json"));
                // Both keys land in the same settings.json, so the model choice and the apply mode
                // are written together; the match also expects no spaces around the colons.
                Assert.Contains("\"selected_model\":\"glm-4-flash\"", settings);
                Assert.Contains("\"apply_mode\":\"user_location\"", settings);
            }
        }

        [Fact]
        public void StatusLineShowsOnlyTheActiveDrawingsTask()
        {
            using (var runtime = new TestRuntime("exit 0"))
            {
                // The status file names task t1 for a.dwg in runtime.Root, with 10 source
                // characters and 20 billable ones.
                File.WriteAllText(Path.Combine(runtime.Data, "palette-status.json"),
                    "{\"status\":\"analyzing\",\"message\":\"正在分析图纸文字\",\"task_id\":\"t1\",\"dwg_name\":\"a.dwg\",\"dwg_dir\":\"" + runtime.Root +
                    "\",\"source_char_count\":10,\"billable_char_count\":20,\"updated_at\":\"" + DateTimeOffset.Now.ToString("o") + "\"}");
                Ui.Run(() =>
                {
                    using (var control = new RenletroPaletteControl())
                    using (var controller = new RenletroPaletteStatusController(control))
                    {
                        // a.dwg in the folder given as dwg_dir matches the task, so its message
                        // and character count are shown.
                        controller.SetDocumentPath(Path.Combine(runtime.Root, "a.dwg"));
                        Assert.Contains("正在分析图纸文字", Texts(control));
                        // The count line shows both numbers from the status file: 10 source
                        // characters times 2 gives the 20 billable ones.
                        Assert.Contains("（10*2=20字）", Texts(control));

                        // b.dwg in the same folder has no task, so a no-task line replaces the
                        // message and the count line disappears.
                        controller.SetDocumentPath(Path.Combine(runtime.Root, "b.dwg"));
                        Assert.Contains("当前图纸暂无翻译任务", Texts(control));
                        Assert.DoesNotContain("（10*2=20字）", Texts(control));
                    }
                });
            }
        }

        [Fact]
        public void FailedModelSaveReachesTheModelView()
        {
            // The batch exits with code 3, so saving the model through the translator fails.
            using (var runtime = new TestRuntime("exit 3"))
            using (var service = new RenletroModelService())
            {
                var catalog = new TranslatorModelCatalog { DefaultModel = "m1" };
                catalog.Models.Add(new TranslatorModelOption { Model = "m1", QuotaMultiplier = "1" });
                catalog.Models.Add(new TranslatorModelOption { Model = "m2", QuotaMultiplier = "2" });
                Ui.Run(() =>
                {
                    using (var view = new RenletroPaletteModelSelectorView(service, catalog))
                    {
                        string failure = null;
                        string status = null;
                        view.ModelCommitFailed += error => failure = error;
                        view.StatusChanged += text => status = text;
                        view.CreateControl();
                        view.SetCatalog(catalog);
                        Ui.All(view).OfType<Button>().Single(b => (string)b.Tag == "m2").PerformClick();
                        // Picking m2 while m1 is the default leaves an unsaved choice.
                        Assert.True(view.HasPendingChanges);

                        // CommitSelection returns true when the save starts. The failure comes
                        // later through ModelCommitFailed, so the test pumps until it is set.
                        Assert.True(view.CommitSelection());
                        Ui.Pump(() => failure != null, 30, "模型保存结果");
                        Assert.Contains("退出码 3", failure);
                        // The same error text reaches both events, and the pending choice survives
                        // the failure so it can be committed again.
                        Assert.Equal(failure, status);
                        Assert.True(view.HasPendingChanges);
                    }
                });
            }
        }

        [Fact]
        public void ModelViewOpenedDuringARefreshMarksTheSavedModel()
        {
            using (var runtime = new TestRuntime())
            using (var service = new RenletroModelService())
            {
                File.WriteAllText(Path.Combine(runtime.Data, "settings.json"), "{\"selected_model\":\"ds-r1\"}");
                // A refresh is already running before the view exists. The view, created with no
                // catalog, must pick up that refresh's result and still mark the model from
                // settings.json.
                Assert.True(service.RequestRefresh((catalog, error) => { }));
                Ui.Run(() =>
                {
                    using (var view = new RenletroPaletteModelSelectorView(service, null))
                    {
                        view.CreateControl();
                        Ui.Pump(() => Ui.All(view).OfType<Button>().Any(b => (string)b.Tag == "ds-r1"), 30, "模型列表");
                        Assert.StartsWith("✓", Ui.All(view).OfType<Button>().Single(b => (string)b.Tag == "ds-r1").Text);
                        // Marking the saved model does not count as an unsaved choice.
                        Assert.False(view.HasPendingChanges);
                    }
                });
            }
        }

        /// <summary>
        /// Collects the texts of every descendant of root, but not root itself, for the Contains
        /// checks on the status control.
        /// </summary>
        internal static string[] Texts(Control root)
        {
            return Ui.All(root).Select(c => c.Text).ToArray();
        }
    }
}
