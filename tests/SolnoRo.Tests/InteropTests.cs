/*
 * Exercises the plug-in's parts against drawings opened directly through the document manager: the
 * text collector, the translation writer, and the model, language, sign-in and translation-job
 * services. Each test builds a TestRuntime from a command string, and a test shapes the answer
 * through what that command writes or how long it sleeps. Service tests hand a callback to a
 * request and wait for it to set an event, with a 30-second limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SolnoRo.Core;
using SolnoRo.Interop;
using Xunit;

namespace SolnoRo.Tests
{
    public class InteropTests
    {
        [Fact]
        public void CollectorReadsTheDrawingsNotes()
        {
            using (var runtime = new TestRuntime("exit 0"))
            {
                Document document = Application.DocumentManager.Open(runtime.CopyDrawing("plan-a.dwg"));
                List<CadTextInputItem> items = AcadTextCollector.Collect(document);

                // Items come back in handle order, and the second item is the single-line note.
                Assert.Equal(new[] { "1A", "1B", "1C" }, items.Select(i => i.Handle));
                CadTextInputItem wall = items[1];
                Assert.Equal("TEXT", wall.CadType);
                Assert.Equal("墙体均为200厚加气混凝土砌块", wall.Text);
                // The bounding box starts at the insertion point.
                Assert.Equal(new[] { 0.0, -600, 0 }, wall.InsertPoint);
                Assert.Equal(200, wall.Height);
                Assert.Equal("注释", wall.Layer);
                Assert.Equal("HZTXT", wall.Style);
                Assert.Equal(new[] { 0.0, -600, 0 }, wall.BboxMin);
                // The width works out to 2760 because the twelve Chinese characters count at the
                // full height of 200 and the three digits count at 120; the top edge is 200 above
                // the baseline at -600.
                Assert.Equal(new[] { 12 * 200 + 3 * 120.0, -400, 0 }, wall.BboxMax);
                Assert.Equal("MTEXT", items[2].CadType);
                // Multi-line text comes back with a newline between its lines.
                Assert.Equal("说明：\n所有尺寸以毫米为单位", items[2].Text);
            }
        }

        [Fact]
        public void WriterAddsThePlanOnceAndOnlyToItsDrawing()
        {
            using (var runtime = new TestRuntime("exit 0"))
            {
                string path = runtime.CopyDrawing("plan-a.dwg");
                Document document = Application.DocumentManager.Open(path);
                // This name differs from the copied file's name only in letter case, and the write
                // still goes ahead.
                var result = new TranslationResult { Ok = true, TaskId = "t1", DwgName = "PLAN-A.dwg", DwgDir = Path.GetDirectoryName(path) };
                var plan = new List<TranslationWriteItem>
                {
                    new TranslationWriteItem { InsertPoint = new[] { 10.0, 20, 0 }, Width = 3000, TextHeight = 180, LineSpacingFactor = 0.69, Rotation = 0.5, Style = "HZTXT", BilingualText = "说明\\P[en] 说明" },
                    new TranslationWriteItem { InsertPoint = new[] { 10.0, -20, 0 }, Width = 3000, TextHeight = 180, Style = "NoSuchStyle", BilingualText = "x" }
                };

                Assert.Equal(AcadTranslationWriteStatus.Written, AcadTranslationWriter.Write(document, result, plan));
                DrawingFile.Save(path, document.Database);
                string[] lines = File.ReadAllLines(path);
                // The new notes take the handles after 1A to 1C.
                Assert.Contains("MTEXT\t1D\t10,20,0\t180\t0.5\t0\tHZTXT\t3000\t说明\\P[en] 说明", lines);
                // The unknown style falls back to Standard, and the rotation left unset is written
                // as 0.
                Assert.Contains("MTEXT\t1E\t10,-20,0\t180\t0\t0\tStandard\t3000\tx", lines);

                // A repeat of the same task is refused, a result naming another drawing is
                // refused, and an empty plan reports no content.
                Assert.Equal(AcadTranslationWriteStatus.AlreadyApplied, AcadTranslationWriter.Write(document, result, plan));
                var other = new TranslationResult { Ok = true, TaskId = "t2", DwgName = "notes-b.dwg", DwgDir = result.DwgDir };
                Assert.Equal(AcadTranslationWriteStatus.DocumentMismatch, AcadTranslationWriter.Write(document, other, plan));
                Assert.Equal(AcadTranslationWriteStatus.NoContent, AcadTranslationWriter.Write(document, new TranslationResult { TaskId = "t3" }, new List<TranslationWriteItem>()));
                // The count is the three original notes plus the two written once, so the refused
                // calls added nothing.
                Assert.Equal(5, AcadTextCollector.Collect(document).Count);
            }
        }

        [Fact]
        public void ModelRefreshHandsOnTheNewCatalogAndRefusesWhileBusy()
        {
            // The command sleeps a second before writing the model catalog file, which keeps the
            // service busy while the next asserts run.
            using (var runtime = new TestRuntime("sleep 1; printf '{\"default_model\":\"m1\",\"models\":[{\"model\":\"m1\",\"quota_multiplier\":\"2\"}]}' > \"%~dp0../../data/model-info.json\""))
            using (var service = new RenletroModelService())
            using (var done = new ManualResetEventSlim())
            {
                TranslatorModelCatalog catalog = null;
                string error = null;
                Assert.True(service.RequestRefresh((c, e) => { catalog = c; error = e; done.Set(); }));
                Assert.True(service.IsBusy);
                // A second request made while the service is busy returns false.
                Assert.False(service.RequestSetModel("m1", (c, e) => { }));
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));

                // A successful refresh reports an empty error string.
                Assert.Equal("", error);
                Assert.Equal("m1", catalog.DefaultModel);
                // The quota multiplier "2" becomes this rate text.
                Assert.Equal("2倍", catalog.Find("m1").RateText);
                Assert.False(service.IsBusy);
            }
        }

        [Fact]
        public void ServicesStartNothingWithoutABatch()
        {
            using (var runtime = new TestRuntime("exit 0"))
            using (var models = new RenletroModelService())
            using (var languages = new RenletroLanguageService())
            using (var userInfo = new RenletroUserInfoService())
            {
                // With this batch file deleted, each of the four requests below returns false.
                File.Delete(Path.Combine(runtime.AppDir, "call_renletro_translator.bat"));
                Assert.False(models.RequestRefresh((c, e) => { }));
                Assert.False(languages.RequestRefresh((l, e) => { }));
                Assert.False(userInfo.RequestLogin());
                Assert.False(userInfo.RequestRefresh());
            }
        }

        [Fact]
        public void LanguageRefreshHandsOnTheTargetLanguages()
        {
            using (var runtime = new TestRuntime("printf '{\"languages\":[{\"code\":\"de\",\"display_name\":\"德语\",\"supports_target\":true},{\"code\":\"zh\",\"supports_target\":false}]}' > \"%~dp0../../data/language-info.json\""))
            using (var service = new RenletroLanguageService())
            using (var done = new ManualResetEventSlim())
            {
                IList<TranslationLanguageOption> languages = null;
                Assert.True(service.RequestRefresh((l, e) => { languages = l; done.Set(); }));
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                // Only languages with supports_target set to true are handed on, so zh is dropped.
                Assert.Equal(new[] { "de" }, languages.Select(l => l.Code));
            }
        }

        [Fact]
        public void JobWithAFailedResultShowsItsError()
        {
            using (var runtime = new TestRuntime("python3 \"%~dp0job.py\" %*"))
            {
                // The script finds the status file from its --status-file argument and writes a
                // failed result beside it. It then marks the status completed, pointing at that
                // result, so completed never names a file that is not yet written.
                File.WriteAllText(Path.Combine(runtime.AppDir, "job.py"),
                    "import json, os, sys\n" +
                    "status = sys.argv[sys.argv.index('--status-file') + 1]\n" +
                    "output = os.path.join(os.path.dirname(status), 'result.json')\n" +
                    "json.dump({'ok': False, 'error': '模型服务繁忙'}, open(output, 'w'))\n" +
                    "json.dump({'status': 'completed', 'output_path': output}, open(status, 'w'))\n");
                // The result's error text is shown after the failure prefix.
                Assert.Contains("翻译失败：模型服务繁忙", RunJob(runtime, 30));
            }
        }

        [Fact]
        public void JobPastTheTimeoutIsStopped()
        {
            using (var runtime = new TestRuntime("sleep 90"))
            {
                // The timeout is set to one second while the command sleeps for 90.
                Environment.SetEnvironmentVariable("RENLETRO_TRANSLATOR_TIMEOUT_SECONDS", "1");
                try
                {
                    // The wait is TranslationJobTimeout.MinimumSeconds plus a 30-second margin.
                    Assert.Contains("翻译超时，已停止后台任务", RunJob(runtime, TranslationJobTimeout.MinimumSeconds + 30));
                }
                finally
                {
                    // The variable is cleared so the short timeout does not reach later tests.
                    Environment.SetEnvironmentVariable("RENLETRO_TRANSLATOR_TIMEOUT_SECONDS", null);
                }
            }
        }

        /// <summary>
        /// Starts a job on a stand-in drawing and returns the messages up to the job's end.
        /// </summary>
        private static List<string> RunJob(TestRuntime runtime, double seconds)
        {
            // Filled by the service's message callback and returned once Ui.Run finishes.
            var messages = new List<string>();
            Ui.Run(() =>
            {
                Document document = Application.DocumentManager.Open(runtime.CopyDrawing("notes-b.dwg"));
                var service = new RenletroTranslationJobService();
                service.Start(document, messages.Add, new TranslationTaskSettings());
                // notes-b holds two notes, matching the two that the process test writes.
                Assert.StartsWith("已开始翻译 2 条文字", messages[0]);
                service.Start(document, messages.Add, new TranslationTaskSettings());
                // A second Start while a job is running gets a message instead of a second job.
                Assert.Equal("已有翻译任务正在运行", messages[1]);
                // The third message marks the end of the job.
                Ui.Pump(() => messages.Count > 2, seconds, "任务结束");
                service.Dispose();
            });
            return messages;
        }
    }
}
