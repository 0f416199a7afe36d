/*
 * Checks the core translation rules against small files written into a temporary folder made per
 * test instance, which Dispose deletes with all its contents. xUnit creates a new instance for
 * each fact, so every test gets its own folder, and Missing names a file no test writes. The facts
 * cover building translator input, turning a result file into a write plan, reading status,
 * history, language, model and user files, writing the starting status, and composing the
 * translator's command line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolnoRo.Core;
using Xunit;

namespace SolnoRo.Tests
{
    public class CoreRulesTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CoreRulesTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fixed current time passed to the status reader, so staleness is judged against known
        /// timestamps and not the clock.
        /// </summary>
        private static readonly DateTimeOffset Noon = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

        public CoreRulesTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

        // JSON in this file is written with ' for " to keep it readable.
        private static string J(string text) { return text.Replace('\'', '"'); }

        /// <summary>
        /// Writes the JSON after the quote swap, as UTF-8 without a byte-order mark, and returns
        /// the full path for the reader under test.
        /// </summary>
        private string Write(string name, string json)
        {
            var path = Path.Combine(_root, name);
            File.WriteAllText(path, J(json), new UTF8Encoding(false));
            return path;
        }

        private string Missing { get { return Path.Combine(_root, "missing.json"); } }

        [Fact]
        public void InputBuilder_WritesTheTranslatorLayoutAndNormalises()
        {
            var item = new CadTextInputItem
            {
                Handle = "2F", CadType = "MTEXT", Text = "说明",
                InsertPoint = new[] { 1.0, 2.0, 0.0 }, BboxMin = new[] { 0.5, 1.5, 0.0 }, BboxMax = new[] { 9.0, 3.0, 0.0 }
            };
            // The source language comes out as zh and the target ZH-tw is normalised to zh-TW;
            // numbers are written in shortest form, so 1.0 becomes 1 and 9.0 becomes 9, and
            // TRANSLATED_ONLY is lowered to translated_only.
            var json = TranslationInputBuilder.Build("t1", "a.dwg", "d", new[] { item }, "ZH-tw", 1.1, 0.8, 0.6, "TRANSLATED_ONLY");
            Assert.StartsWith(J("{'task_type':'translate_cad_notes','task_id':'t1','dwg_name':'a.dwg','dwg_dir':'d'," +
                "'source_lang':'zh','target_lang':'zh-TW','items':[{'handle':'2F','cad_type':'MTEXT','text':'说明','insert_point':[1,2,0],"), json);
            Assert.EndsWith(J("'bbox_min':[0.5,1.5,0],'bbox_max':[9,3,0]}],'line_spacing_factor':1.1," +
                "'original_text_height_scale':0.8,'translation_text_height_scale':0.6,'output_mode':'translated_only'}"), json);

            // Null task, drawing and folder values become empty strings, the unknown target xx
            // falls back to en and the unknown mode other to bilingual.
            var fallback = TranslationInputBuilder.Build(null, null, null, new CadTextInputItem[0], "xx", outputMode: "other");
            Assert.Contains(J("'task_id':'','dwg_name':'','dwg_dir':'','source_lang':'zh','target_lang':'en','items':[]"), fallback);
            Assert.Contains(J("'output_mode':'bilingual'"), fallback);
            // Null items are not accepted: the builder throws and names the items parameter.
            var error = Assert.Throws<ArgumentNullException>(() => TranslationInputBuilder.Build("t", "a", "d", null));
            Assert.Equal("items", error.ParamName);
        }

        [Fact]
        public void ResultFile_BuildsPlanWithDefaultsAndMovesToAnchor()
        {
            // Of the five groups only the first two reach the plan: the ones with an empty handle
            // list, with no handle list, and with blank text are dropped.
            var path = Write("result.json", "{'ok':true,'task_id':'t9','original_text_height_scale':0.5,'groups':[" +
                "{'source_handles':['A'],'suggested_insert_point':[10,20,0],'suggested_width':1,'bilingual_text':'one'}," +
                "{'source_handles':['B'],'suggested_insert_point':[15,25,1],'suggested_width':300,'suggested_text_height':100,'bilingual_text':'two'}," +
                "{'source_handles':[],'bilingual_text':'no handles'},{'bilingual_text':'handles missing'}," +
                "{'source_handles':['C'],'bilingual_text':'  '}]}");
            var plan = TranslationWritePlan.Build(TranslationResultReader.Read(path));
            Assert.Equal(new[] { "one", "two" }, plan.Select(p => p.BilingualText));
            Assert.Equal("t9", plan[0].TaskId);
            // With a height scale of 0.5, the first group, which has no suggested height, gets 125
            // and the second, suggesting 100, gets 50; a suggested width of 1 becomes 10000 while
            // 300 is kept, and an absent spacing factor gives 0.69.
            Assert.Equal(10000.0, plan[0].Width);
            Assert.Equal(125.0, plan[0].TextHeight, 6);
            Assert.Equal(0.69, plan[0].LineSpacingFactor, 6);
            Assert.Equal(300.0, plan[1].Width);
            Assert.Equal(50.0, plan[1].TextHeight, 6);

            var zero = Write("zero.json", "{'ok':true,'original_text_height_scale':0,'line_spacing_factor':1.2," +
                "'groups':[{'source_handles':['X'],'suggested_text_height':100,'bilingual_text':'x'}]}");
            var single = Assert.Single(TranslationWritePlan.Build(TranslationResultReader.Read(zero)));
            // A height scale of 0 is not applied as a factor: the same suggested height of 100
            // gives 72 here, a given spacing factor of 1.2 is kept, and a missing insert point
            // becomes the origin.
            Assert.Equal(72.0, single.TextHeight, 6);
            Assert.Equal(1.2, single.LineSpacingFactor, 6);
            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, single.InsertPoint);

            // A result with ok false keeps its error text and yields an empty plan although it
            // holds an otherwise usable group.
            var failed = TranslationResultReader.Read(Write("failed.json",
                "{'ok':false,'error':'boom','groups':[{'source_handles':['X'],'bilingual_text':'x'}]}"));
            Assert.Equal("boom", failed.Error);
            Assert.Empty(TranslationWritePlan.Build(failed));

            // An anchor of only two values leaves the first entry where it was.
            TranslationWritePlan.MoveToAnchor(plan, new[] { 1.0, 2.0 });
            Assert.Equal(new[] { 10.0, 20.0, 0.0 }, plan[0].InsertPoint);
            // A three-value anchor moves the first entry onto it and keeps the others' offsets:
            // the second sat 5, 5, 1 from the first, so it lands at 105, 105, 6.
            TranslationWritePlan.MoveToAnchor(plan, new[] { 100.0, 100.0, 5.0 });
            Assert.Equal(new[] { 100.0, 100.0, 5.0 }, plan[0].InsertPoint);
            Assert.Equal(new[] { 105.0, 105.0, 6.0 }, plan[1].InsertPoint);
        }

        [Fact]
        public void StatusReader_KeepsLastGoodStateAndFlagsStaleData()
        {
            // The reader treats data older than five minutes as stale; the first file is one
            // minute old at noon, so it is fresh.
            var reader = new TranslationStatusReader(TimeSpan.FromMinutes(5));
            var path = Write("status.json", "{'status':'analyzing','task_id':'t1'," +
                "'source_char_count':10,'updated_at':'2024-05-01T11:59:00+00:00'}");
            var good = reader.Read(path, Noon);
            Assert.True(good.HasValidData);
            Assert.False(good.IsStale);
            Assert.Equal("analyzing", good.State.Status);
            Assert.Equal("t1", good.State.TaskId);
            Assert.Equal(10, good.State.SourceCharCount);
            Assert.Null(good.State.BillableCharCount);

            // Unreadable JSON does not wipe the state: the last good one, task t1, is returned,
            // marked stale, with a diagnostic.
            Write("status.json", "{status: broken");
            var broken = reader.Read(path, Noon);
            Assert.True(broken.HasValidData);
            Assert.True(broken.IsStale);
            Assert.Equal("t1", broken.State.TaskId);
            Assert.NotEqual("", broken.Diagnostic);

            // Well-formed data ten minutes old is taken as the new state but still flagged stale.
            Write("status.json", "{'status':'started','task_id':'t2','updated_at':'2024-05-01T11:50:00+00:00'}");
            var old = reader.Read(path, Noon);
            Assert.True(old.HasValidData);
            Assert.True(old.IsStale);
            Assert.Equal("t2", old.State.TaskId);

            // A fresh reader facing a missing file reports waiting, with no valid data, and does
            // not call that stale.
            var waiting = new TranslationStatusReader(TimeSpan.FromMinutes(5)).Read(Missing, Noon);
            Assert.Equal("waiting", waiting.State.Status);
            Assert.False(waiting.HasValidData);
            Assert.False(waiting.IsStale);
        }

        [Fact]
        public void History_SharesPathAcrossCaseAndReadsNewestFirstWithCap()
        {
            // The history path ignores the case of folder and file names, differs per drawing, and
            // sits under dist-run-log in a folder named by 16 lowercase hex digits, as
            // history.jsonl.
            var lower = TranslationHistoryPathResolver.Resolve(Path.Combine(_root, "proj", "plan.dwg"), _root);
            Assert.Equal(lower, TranslationHistoryPathResolver.Resolve(Path.Combine(_root, "PROJ", "Plan.DWG"), _root));
            Assert.NotEqual(lower, TranslationHistoryPathResolver.Resolve(Path.Combine(_root, "proj", "b.dwg"), _root));
            Assert.Equal("history.jsonl", Path.GetFileName(lower));
            var hashDir = Path.GetDirectoryName(lower);
            Assert.Matches("^[0-9a-f]{16}$", Path.GetFileName(hashDir));
            Assert.Equal(Path.Combine(_root, "dist-run-log"), Path.GetDirectoryName(hashDir));
            // A relative or blank drawing path gives an empty string instead of a path.
            Assert.Equal("", TranslationHistoryPathResolver.Resolve("plan.dwg", _root));
            Assert.Equal("", TranslationHistoryPathResolver.Resolve("  ", _root));

            // Lines are read newest first, that is from the end of the file; the line that is not
            // JSON and the blank line are skipped, and a cap of 2 keeps only t4 and t3.
            var history = Write("history.jsonl", "{'ok':true,'task_id':'t1','source_char_count':5}\n" +
                "{'ok':false,'task_id':'t2','error':'e'}\nnot json\n\n{'ok':true,'task_id':'t3'}\n{'ok':true,'task_id':'t4'}\n");
            var all = TranslationHistoryReader.Read(history, 10);
            Assert.Equal(new[] { "t4", "t3", "t2", "t1" }, all.Select(r => r.TaskId));
            Assert.Equal("e", all[2].Error);
            Assert.Equal(5, all[3].SourceCharCount);
            Assert.Equal(new[] { "t4", "t3" }, TranslationHistoryReader.Read(history, 2).Select(r => r.TaskId));
            // A missing history file gives an empty list, not an error.
            Assert.Empty(TranslationHistoryReader.Read(Missing, 10));
        }

        [Fact]
        public void DocumentMatcher_ComparesNameAndDirectory()
        {
            var dir = Path.Combine(_root, "Drawings");
            var doc = Path.Combine(dir, "Plan.dwg");
            // The file name is compared ignoring case and a trailing separator on the folder does
            // not matter.
            Assert.True(TranslationDocumentMatcher.Matches(doc, "plan.DWG", dir));
            Assert.True(TranslationDocumentMatcher.Matches(doc, "Plan.dwg", dir + Path.DirectorySeparatorChar));
            // An empty or blank name or folder skips that part of the check, so both empty still
            // match.
            Assert.True(TranslationDocumentMatcher.Matches(doc, "Plan.dwg", ""));
            Assert.True(TranslationDocumentMatcher.Matches(doc, "", " "));
            Assert.False(TranslationDocumentMatcher.Matches(doc, "Other.dwg", dir));
            Assert.False(TranslationDocumentMatcher.Matches(doc, "Plan.dwg", Path.Combine(_root, "Elsewhere")));
            // An empty or blank document path does not match, whatever the other values are.
            Assert.False(TranslationDocumentMatcher.Matches("", "", ""));
            Assert.False(TranslationDocumentMatcher.Matches(" ", "Plan.dwg", dir));
        }

        [Fact]
        public void ApplyModeParser_OnlyManualOrUserLocationPickUserLocation()
        {
            // Values are trimmed and compared ignoring case; manual and user_location pick
            // UserLocation, while null, empty, unknown and original_location all give
            // OriginalLocation, the only mode counted as automatic here.
            Assert.Equal(TranslationApplyMode.UserLocation, TranslationApplyModeParser.Resolve(" Manual "));
            Assert.Equal(TranslationApplyMode.UserLocation, TranslationApplyModeParser.Resolve("USER_LOCATION"));
            foreach (var value in new[] { null, "", "other", "original_location" })
                Assert.Equal(TranslationApplyMode.OriginalLocation, TranslationApplyModeParser.Resolve(value));
            Assert.True(TranslationApplyModeParser.IsAutomatic(TranslationApplyMode.OriginalLocation));
            Assert.False(TranslationApplyModeParser.IsAutomatic(TranslationApplyMode.UserLocation));
        }

        [Fact]
        public void JobTimeout_DefaultsAndClamps()
        {
            // Null, empty and non-numeric values give 1800; 10 is raised to 60, 9000 is trimmed
            // and lowered to 7200, and 300 lies within range and is kept.
            foreach (var value in new[] { null, "", "abc" }) Assert.Equal(1800, TranslationJobTimeout.Resolve(value));
            Assert.Equal(60, TranslationJobTimeout.Resolve("10"));
            Assert.Equal(7200, TranslationJobTimeout.Resolve(" 9000 "));
            Assert.Equal(300, TranslationJobTimeout.Resolve("300"));
        }

        [Fact]
        public void LanguageCatalog_NormalisesTargetsAndReadsUsableEntries()
        {
            // zh-CN and zh-Hans collapse to zh, ZH-tw gets its case fixed, and an unknown code
            // falls back to en.
            Assert.Equal("zh", TranslationLanguageCatalog.NormalizeTarget("zh-CN"));
            Assert.Equal("zh", TranslationLanguageCatalog.NormalizeTarget("zh-Hans"));
            Assert.Equal("zh-TW", TranslationLanguageCatalog.NormalizeTarget("ZH-tw"));
            Assert.Equal("en", TranslationLanguageCatalog.NormalizeTarget("xx"));

            // Entries with supports_target false or a blank code are dropped, while one without
            // supports_target is kept; codes are trimmed, a blank display name falls back to the
            // code and a blank or absent direction to ltr.
            var languages = TranslatorLanguageCatalogReader.ReadTargetLanguages(Write("languages.json", "{'languages':[" +
                "{'code':'ja','display_name':'日语','direction':'ltr','supports_target':true}," +
                "{'code':'de','display_name':'德语','supports_target':false},{'code':'  ','supports_target':true}," +
                "{'code':' ar ','display_name':' ','direction':''}]}"));
            Assert.Equal(new[] { "ja|日语|ltr", "ar|ar|ltr" }, languages.Select(l => l.Code + "|" + l.DisplayName + "|" + l.Direction));

            // No usable entry, broken JSON and a missing file all give null, not an empty list.
            var unusable = Write("unusable.json", "{'languages':[{'code':'de','supports_target':false}]}");
            Assert.Null(TranslatorLanguageCatalogReader.ReadTargetLanguages(unusable));
            Assert.Null(TranslatorLanguageCatalogReader.ReadTargetLanguages(Write("broken.json", "{'languages':[")));
            Assert.Null(TranslatorLanguageCatalogReader.ReadTargetLanguages(Missing));
        }

        [Fact]
        public void ModelCatalog_ReadsFindsAndRates()
        {
            // A missing or broken file gives null, while a file without models gives an empty list
            // and an empty selected model even though a default is named.
            Assert.Null(TranslatorModelCatalogReader.Read(Missing));
            Assert.Null(TranslatorModelCatalogReader.Read(Write("broken.json", "{'models':[")));
            var empty = TranslatorModelCatalogReader.Read(Write("empty.json", "{'default_model':'m1'}"));
            Assert.Empty(empty.Models);
            Assert.Equal("", empty.SelectedModel);

            // Find trims its argument but compares case-sensitively; the multiplier is trimmed and
            // shown with its suffix, and an empty one gives the default label.
            var catalog = TranslatorModelCatalogReader.Read(Write("models.json", "{'default_model':'gpt-a','models':[" +
                "{'model':'gpt-a','quota_multiplier':' 2 '},{'model':'gpt-b','quota_multiplier':''}]}"));
            Assert.Equal("2倍", catalog.Find(" gpt-a ").RateText);
            Assert.Equal("默认", catalog.Find("gpt-b").RateText);
            Assert.Null(catalog.Find("GPT-A"));
        }

        [Fact]
        public void UserInfoReader_ReportsEachFailureAndReadsFields()
        {
            // Each failure has its own message: a missing file, a file holding JSON null, and
            // broken JSON; a good read leaves Error empty and a missing available_chars gives
            // null.
            var reader = new UserInfoReader();
            var missing = reader.Read(Missing);
            Assert.False(missing.LoggedIn);
            Assert.Equal("未登录", missing.Error);
            Assert.Equal("用户信息为空", reader.Read(Write("null.json", "null")).Error);
            Assert.Equal("用户信息读取失败", reader.Read(Write("broken.json", "{logged_in: broken")).Error);

            var good = reader.Read(Write("user.json", "{'logged_in':true,'uid':'u1','available_chars':500,'status':'active'}"));
            Assert.True(good.LoggedIn);
            Assert.Equal("u1", good.Uid);
            Assert.Equal(500, good.AvailableChars);
            Assert.Equal("active", good.Status);
            Assert.Equal("", good.Error);
            Assert.Null(reader.Read(Write("noquota.json", "{'logged_in':true,'uid':'u2'}")).AvailableChars);
        }

        [Fact]
        public void StatusWriter_WritesStartingStateTheReaderAccepts()
        {
            // The writer creates missing folders on the way, and the reader accepts what it writes
            // as fresh, valid data with status starting.
            var path = Path.Combine(_root, "new", "sub", "status.json");
            TranslationStatusWriter.WriteStarting(path, "t1", "a.dwg", "d");
            var read = new TranslationStatusReader(TimeSpan.FromMinutes(5)).Read(path, DateTimeOffset.Now);
            Assert.True(read.HasValidData);
            Assert.False(read.IsStale);
            Assert.Equal("starting", read.State.Status);
            Assert.Equal("正在准备后台翻译任务", read.State.Message);
            Assert.Equal("t1", read.State.TaskId);
            Assert.Equal("a.dwg", read.State.DwgName);
            Assert.Equal("d", read.State.DwgDir);

            // An older, longer file with trailing text is replaced whole, so none of its message
            // or tail remains and the new content ends at its closing brace.
            File.WriteAllText(path, J("{'status':'done','message':'" + new string('x', 4000) + "'}   TAIL"));
            TranslationStatusWriter.WriteStarting(path, "t2", null, null);
            var text = File.ReadAllText(path);
            Assert.DoesNotContain("xxxx", text);
            Assert.EndsWith("}", text);
            Assert.Equal("t2", new TranslationStatusReader(TimeSpan.FromMinutes(5)).Read(path, DateTimeOffset.Now).State.TaskId);
        }

        [Fact]
        public void JobLauncher_QuotesEveryValueAndRunsBesideTheBatchFolder()
        {
            // Every value is quoted and an embedded double quote is doubled, the whole line is
            // wrapped in one more pair of quotes after cmd.exe /d /s /c, a blank palette status
            // path is left out, and the working directory is the parent of the batch file's
            // folder, rt for rt/bin/run.bat.
            var batch = Path.Combine(Path.GetTempPath(), "rt", "bin", "run.bat");
            var request = new TranslationJobRequest
            {
                TranslatorBatch = batch, InputPath = "in.json", TaskId = "a\"b", StatusPath = "st.json", PaletteStatusPath = " "
            };
            var info = TranslationJobLauncher.BuildStartInfo(request);
            Assert.Equal("cmd.exe", info.FileName);
            Assert.Equal(J("/d /s /c ''" + batch + "' '--input' 'in.json' '--task-id' 'a''b' '--status-file' 'st.json''"), info.Arguments);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "rt"), info.WorkingDirectory);
            Assert.False(info.UseShellExecute);
            Assert.True(info.CreateNoWindow);

            // A non-blank palette path adds its own option at the end, and a bare batch name gives
            // no working directory.
            request.PaletteStatusPath = "p.json";
            request.TranslatorBatch = "run.bat";
            info = TranslationJobLauncher.BuildStartInfo(request);
            Assert.EndsWith(J("'st.json' '--palette-status-file' 'p.json''"), info.Arguments);
            // ProcessStartInfo reports an unset WorkingDirectory as "".
            Assert.True(string.IsNullOrEmpty(info.WorkingDirectory));

            // A blank batch path is refused with ArgumentException.
            request.TranslatorBatch = " ";
            Assert.Throws<ArgumentException>(() => TranslationJobLauncher.BuildStartInfo(request));
        }
    }
}
