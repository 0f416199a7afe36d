/*
 * Polls a shared status file every 700 ms and turns it into the palette's status line and task
 * summary. Each refresh follows a fixed order. A short-lived notice takes priority, then the file
 * must hold valid data, then a task that names a drawing must match the current document. Only
 * after those checks is a message built from the state. When a completed task reports an
 * available-character count, AvailableCharsChanged is raised once for each task and count.
 */
using System;
using System.Windows.Forms;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteStatusController : IDisposable
    {
        private readonly RenletroPaletteControl _control;
        /// <summary>
        /// A status last updated more than five seconds ago reads as stale.
        /// </summary>
        private readonly TranslationStatusReader _reader = new TranslationStatusReader(TimeSpan.FromSeconds(5));
        private readonly Timer _timer;
        private readonly string _statusPath;
        private string _documentName = "";
        /// <summary>
        /// Time until which the notice is shown. MinValue means there is no notice.
        /// </summary>
        private DateTime _noticeUntilUtc = DateTime.MinValue;
        private string _notice = "";
        /// <summary>
        /// The last task id and quota that were reported. They suppress repeated events, because
        /// the same file is read again on every tick.
        /// </summary>
        private int? _lastAvailableChars;
        private string _lastQuotaTaskId = "";

        public event Action<int> AvailableCharsChanged;

        public RenletroPaletteStatusController(RenletroPaletteControl control)
        {
            _control = control;
            _statusPath = PaletteStatusPathResolver.Resolve();
            _timer = new Timer();
            _timer.Interval = 700;
            _timer.Tick += OnTimerTick;
        }

        public void Start()
        {
            Refresh();
            _timer.Start();
        }

        public void SetDocumentPath(string documentPath)
        {
            _documentName = documentPath ?? "";
            Refresh();
        }

        public void SetNotice(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            _notice = message;
            // For three seconds, every refresh, including the timer ticks, shows this notice
            // instead of the file status.
            _noticeUntilUtc = DateTime.UtcNow.AddSeconds(3);
            Refresh();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer.Dispose();
        }

        private void OnTimerTick(object sender, EventArgs args)
        {
            Refresh();
        }

        private void Refresh()
        {
            try
            {
                if (DateTime.UtcNow < _noticeUntilUtc)
                {
                    _control.SetStatus(_notice);
                    return;
                }
                // Once the notice has expired it is cleared, and normal status reading resumes.
                _notice = "";

                if (string.IsNullOrWhiteSpace(_statusPath))
                {
                    _control.SetStatus("等待翻译任务");
                    _control.SetTaskSummary(null);
                    return;
                }

                TranslationStatusReadResult result = _reader.Read(_statusPath, DateTimeOffset.Now);
                if (!result.HasValidData)
                {
                    _control.SetStatus("尚未启动翻译任务");
                    _control.SetTaskSummary(null);
                    return;
                }
                // The drawing match is checked only when the status names a drawing or folder. A
                // status without either applies to whichever document is active.
                if (result.State != null && (!string.IsNullOrWhiteSpace(result.State.DwgName) || !string.IsNullOrWhiteSpace(result.State.DwgDir)))
                {
                    if (!TranslationDocumentMatcher.Matches(_documentName, result.State.DwgName, result.State.DwgDir))
                    {
                        _control.SetStatus("当前图纸暂无翻译任务");
                        _control.SetTaskSummary(null);
                        return;
                    }
                }

                NotifyCompletedQuota(result.State);
                _control.SetTaskSummary(result.State);
                string message = result.State != null ? result.State.Message : null;
                // Placeholder texts fill a blank message for starting and running tasks.
                if (string.IsNullOrWhiteSpace(message) && string.Equals(result.State != null ? result.State.Status : null, "starting", StringComparison.OrdinalIgnoreCase))
                    message = "正在准备后台翻译任务";
                if (string.IsNullOrWhiteSpace(message) && string.Equals(result.State != null ? result.State.Status : null, "running", StringComparison.OrdinalIgnoreCase))
                    message = "后台正在翻译，请稍候";
                // For a failed task with error text, the failure prefix and the error replace any
                // message. For example, status failed, message "x" and error "timeout" show the
                // prefix followed by "timeout".
                if (string.Equals(result.State != null ? result.State.Status : null, "failed", StringComparison.OrdinalIgnoreCase) && result.State != null && !string.IsNullOrWhiteSpace(result.State.Error))
                    message = "翻译失败：" + result.State.Error;
                // If the message is still blank, the raw status word is shown.
                if (string.IsNullOrWhiteSpace(message) && result.State != null)
                    message = result.State.Status;
                // The stale suffix is added only when the reader found the status older than five
                // seconds and the lifetime rule says this status should be warned about.
                if (result.IsStale && TranslationStatusLifetime.ShouldWarnStale(result.State != null ? result.State.Status : null))
                    message += "（状态可能已失效）";
                _control.SetStatus(message);
            }
            catch (Exception)
            {
                // Any failure during a tick is shown as a read error instead of escaping from the
                // timer.
                _control.SetStatus("状态读取失败");
            }
        }

        private void NotifyCompletedQuota(TranslationPanelState state)
        {
            if (state == null || !string.Equals(state.Status, "completed", StringComparison.OrdinalIgnoreCase) || !state.AvailableChars.HasValue)
                return;
            // The same task with the same count raises nothing, while the same task with a new
            // count raises the event again.
            if (string.Equals(_lastQuotaTaskId, state.TaskId ?? "", StringComparison.Ordinal) && _lastAvailableChars == state.AvailableChars)
                return;

            _lastQuotaTaskId = state.TaskId ?? "";
            _lastAvailableChars = state.AvailableChars;
            AvailableCharsChanged?.Invoke(state.AvailableChars.Value);
        }
    }
}
