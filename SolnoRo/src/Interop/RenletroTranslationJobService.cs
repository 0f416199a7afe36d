/*
 * Drives a translation job end to end. Start collects the drawing's texts, writes the job's input
 * file and starting status files, launches the translator and starts a 500 ms timer. OnTimerTick
 * waits for the process to exit or the deadline to pass. OnJobExited then reads the status file
 * for the output path, keeps that result as latest and queues the apply command when the active
 * drawing matches. ApplyLatest writes the latest result, asking for an insertion point unless the
 * apply mode is automatic. A non-null _process marks a running job, and availability is re-raised
 * after Start, ApplyLatest and OnJobExited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Interop
{
    /// <summary>
    /// Runs one translation job at a time and writes the latest result into the drawing; a timer
    /// watches the translator process, so its end is handled on the UI thread.
    /// </summary>
    public sealed class RenletroTranslationJobService : IDisposable
    {
        /// <summary>
        /// A Forms timer ticks on the thread that created the service, so the exit handling and the
        /// status callbacks it makes run there.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 500 };
        private Process _process;
        /// <summary>
        /// Set in Start from TranslationJobTimeout; a job still running past it is killed on the
        /// next tick.
        /// </summary>
        private DateTime _deadlineUtc;
        private string _statusPath = "";
        private Action<string> _status;
        /// <summary>
        /// Output path of the last successful job. It is empty until a job succeeds and is cleared
        /// by each successful launch, which makes ReadLatest return null.
        /// </summary>
        private string _latestResultPath = "";
        /// <summary>
        /// The apply mode of the running or last job; Start clears the latest result, so it is
        /// always the latest result's own.
        /// </summary>
        private TranslationApplyMode _applyMode;

        public event Action<bool> ApplyLatestAvailabilityChanged;

        public RenletroTranslationJobService()
        {
            _timer.Tick += OnTimerTick;
        }

        public void Start(Document document, Action<string> status, TranslationTaskSettings settings)
        {
            status = status ?? delegate { };
            // One job at a time: while _process is live, a new request is turned away and the
            // running job's state is left untouched.
            if (_process != null)
            {
                status("已有翻译任务正在运行");
                return;
            }
            string documentPath = AcadDocumentPathResolver.Resolve(document);
            // An unsaved drawing resolves to "" and is refused, because the job needs a name and
            // folder to record in its files.
            if (string.IsNullOrWhiteSpace(documentPath))
            {
                status("请先保存图纸");
                return;
            }
            string batch = RenletroRuntimePathResolver.ResolveBatchPath();
            if (string.IsNullOrWhiteSpace(batch))
            {
                status("翻译程序未安装");
                return;
            }
            List<CadTextInputItem> items = AcadTextCollector.Collect(document);
            if (items.Count == 0)
            {
                status("当前图纸没有可翻译的文字");
                return;
            }

            // The job keeps its own copy, so later changes in the panel do not reach it.
            TranslationTaskSettings jobSettings = (settings ?? new TranslationTaskSettings()).Clone();
            TranslationSettings translation = jobSettings.Translation;
            // The task id is the local time to the second, a hyphen and the first eight hex digits
            // of a new GUID. Two jobs started in the same second therefore still get separate
            // folders.
            string taskId = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string jobFolder = Path.Combine(RenletroLogRootResolver.Resolve(), "jobs", taskId);
            string dwgName = Path.GetFileName(documentPath);
            string dwgDir = Path.GetDirectoryName(documentPath);
            var request = new TranslationJobRequest
            {
                TranslatorBatch = batch,
                InputPath = Path.Combine(jobFolder, "input.json"),
                TaskId = taskId,
                StatusPath = Path.Combine(jobFolder, "status.json"),
                PaletteStatusPath = PaletteStatusPathResolver.Resolve()
            };
            try
            {
                // Folder creation, both file writes and the launch share one try. Any of the
                // listed failures leaves _process null and the service idle, so another Start can
                // follow.
                Directory.CreateDirectory(jobFolder);
                // The input is written as UTF-8 without a byte-order mark.
                File.WriteAllText(request.InputPath, TranslationInputBuilder.Build(
                    taskId, dwgName, dwgDir, items, translation.TargetLanguage, translation.LineSpacingFactor,
                    translation.OriginalTextHeightScale, translation.TranslationTextHeightScale, translation.OutputMode), new UTF8Encoding(false));
                TranslationStatusWriter.WriteStarting(request.StatusPath, taskId, dwgName, dwgDir);
                // The palette status file is optional; an empty path skips it.
                if (!string.IsNullOrWhiteSpace(request.PaletteStatusPath))
                    TranslationStatusWriter.WriteStarting(request.PaletteStatusPath, taskId, dwgName, dwgDir);
                _process = TranslationJobLauncher.Start(request);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is Win32Exception)
            {
                status("翻译任务启动失败：" + ex.Message);
                return;
            }

            // These fields change only after a successful launch, so a failed Start leaves the
            // previous job's latest result usable.
            _status = status;
            _statusPath = request.StatusPath;
            _applyMode = jobSettings.ApplyMode;
            // A new job replaces the latest result.
            _latestResultPath = "";
            _deadlineUtc = DateTime.UtcNow.AddSeconds(TranslationJobTimeout.FromEnvironment());
            _timer.Start();
            status("已开始翻译 " + items.Count + " 条文字");
            // The latest result was just cleared, so this reports apply as unavailable.
            RefreshApplyLatestAvailability(document);
        }

        public void ApplyLatest(Document document, Action<string> status)
        {
            status = status ?? delegate { };
            TranslationResult result = ReadLatest();
            if (document == null || result == null)
            {
                status(document == null ? "没有活动图纸" : "没有可应用的翻译结果");
                return;
            }
            // The plan is built fresh from the result on every call, so moving it to an anchor
            // changes only this copy.
            List<TranslationWriteItem> plan = TranslationWritePlan.Build(result);
            // The point is asked for only in a manual mode and only when Check would let the write
            // through. A mismatched, empty or already applied result gets no prompt, and Write
            // below reports its status.
            if (!TranslationApplyModeParser.IsAutomatic(_applyMode) &&
                AcadTranslationWriter.Check(document, result, plan) == AcadTranslationWriteStatus.Written)
            {
                PromptPointResult point = document.Editor.GetPoint(new PromptPointOptions("\n指定译文插入点："));
                if (point.Status != PromptStatus.OK)
                {
                    status("已取消应用，翻译结果仍可应用");
                    return;
                }
                // Passes the picked point to the plan as its anchor, as x, y, z.
                TranslationWritePlan.MoveToAnchor(plan, new[] { point.Value.X, point.Value.Y, point.Value.Z });
            }

            switch (AcadTranslationWriter.Write(document, result, plan))
            {
                case AcadTranslationWriteStatus.Written:
                    status("已写入 " + plan.Count + " 条译文");
                    break;
                case AcadTranslationWriteStatus.AlreadyApplied:
                    status("该翻译结果已应用到当前图纸");
                    break;
                case AcadTranslationWriteStatus.DocumentMismatch:
                    status("翻译结果不属于当前图纸");
                    break;
                // Covers NoContent and any other status.
                default:
                    status("翻译结果中没有可写入的内容");
                    break;
            }
            RefreshApplyLatestAvailability(document);
        }

        /// <summary>
        /// Available only when a latest result exists and Check would write it into this document.
        /// A null document gives false.
        /// </summary>
        public void RefreshApplyLatestAvailability(Document document)
        {
            TranslationResult result = ReadLatest();
            bool available = document != null && result != null &&
                AcadTranslationWriter.Check(document, result, TranslationWritePlan.Build(result)) == AcadTranslationWriteStatus.Written;
            ApplyLatestAvailabilityChanged?.Invoke(available);
        }

        /// <summary>
        /// A running translator is left to finish.
        /// </summary>
        public void Dispose()
        {
            // Only stops polling; after this, no tick handles the job's end.
            _timer.Stop();
        }

        private void OnTimerTick(object sender, EventArgs args)
        {
            // Handles a tick that arrives after the job was already dealt with.
            if (_process == null)
            {
                _timer.Stop();
                return;
            }
            // Keeps waiting while the process runs and the deadline has not passed.
            if (!_process.HasExited && DateTime.UtcNow < _deadlineUtc)
                return;

            // Counts as a timeout only when the deadline passed with the process still running; a
            // process that exited, even late, goes on to OnJobExited.
            bool timedOut = !_process.HasExited;
            try
            {
                // Kill can throw if the process exits in between or cannot be stopped. The error
                // is ignored because the job is dropped either way.
                if (timedOut) _process.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
            }
            // The state is cleared before reporting, so a status callback or an apply that starts
            // a new job sees the service as idle.
            _process.Dispose();
            _process = null;
            _timer.Stop();
            if (timedOut)
                _status("翻译超时，已停止后台任务");
            else
                OnJobExited();
        }

        private void OnJobExited()
        {
            // The reader gets a five-minute span and the current time. The output path is used
            // only when the reader reports valid data.
            TranslationStatusReadResult read = new TranslationStatusReader(TimeSpan.FromMinutes(5)).Read(_statusPath, DateTimeOffset.Now);
            string outputPath = read.HasValidData ? read.State.OutputPath : "";
            TranslationResult result = string.IsNullOrWhiteSpace(outputPath) ? null : ReadResult(outputPath);
            // The active drawing is taken at exit time, so it may differ from the one the job
            // started from.
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (result == null || !result.Ok)
            {
                // The error shown is the result's own error first, then the status file's, and a
                // generic message when both are blank.
                string error = result != null ? result.Error : read.HasValidData ? read.State.Error : "";
                _status("翻译失败：" + (string.IsNullOrWhiteSpace(error) ? "未生成翻译结果" : error));
                RefreshApplyLatestAvailability(document);
                return;
            }

            // Kept only for a successful result; on failure the earlier latest path stays as it
            // was.
            _latestResultPath = outputPath;
            RefreshApplyLatestAvailability(document);
            // Applied as the palette's apply button does, so it runs as a command of that drawing.
            if (document != null && TranslationDocumentMatcher.Matches(AcadDocumentPathResolver.Resolve(document), result.DwgName, result.DwgDir))
                document.SendStringToExecute("_.RENLETRO_TR_APPLY ", true, false, false);
            else
                _status("翻译完成，请切换到对应图纸后应用");
        }

        /// <summary>
        /// A missing, unreadable or malformed file gives null, which callers treat as no result.
        /// </summary>
        private TranslationResult ReadLatest()
        {
            return string.IsNullOrWhiteSpace(_latestResultPath) ? null : ReadResult(_latestResultPath);
        }

        private static TranslationResult ReadResult(string path)
        {
            try
            {
                return TranslationResultReader.Read(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException)
            {
                return null;
            }
        }
    }
}
