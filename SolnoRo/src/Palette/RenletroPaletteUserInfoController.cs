/*
 * Keeps the palette's user panel in step with a user info file written by an external service.
 * Each second the file is read again. Once the scheduled time has passed and the service is idle,
 * a refresh is requested, and the next one is due 60 s after an accepted request or 3 s after a
 * rejected one. StartLogin records a baseline of the file, so a later change shows that the login
 * has moved on. ApplyTranslationQuota shows the quota reported by a finished task until the file
 * catches up with it.
 */
using System;
using System.Windows.Forms;
using SolnoRo.Config;
using SolnoRo.Core;
using SolnoRo.Interop;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteUserInfoController : IDisposable
    {
        private readonly RenletroPaletteControl _control;
        private readonly UserInfoReader _reader = new UserInfoReader();
        private readonly string _path = UserInfoPathResolver.Resolve();
        private readonly RenletroUserInfoService _service = new RenletroUserInfoService();
        private readonly Timer _timer;
        /// <summary>
        /// MinValue makes the next idle tick request a refresh.
        /// </summary>
        private DateTime _nextRefreshUtc = DateTime.MinValue;
        private bool _loginInProgress;
        /// <summary>
        /// Updated-at and status captured when the login starts. The login counts as progressing
        /// only once the file differs from this baseline.
        /// </summary>
        private string _loginBaselineUpdatedAt = "";
        private string _loginBaselineStatus = "";
        /// <summary>
        /// A quota reported by a finished task that the file does not reflect yet.
        /// </summary>
        private int? _pendingAvailableChars;
        private UserInfoState _state = new UserInfoState();
        private string _pendingQuotaBaselineUpdatedAt = "";
        private bool _pendingQuotaRefreshStarted;

        public bool IsLoggedIn
        {
            get { return _state != null && _state.LoggedIn; }
        }

        public RenletroPaletteUserInfoController(RenletroPaletteControl control)
        {
            _control = control;
            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += OnTimerTick;
        }

        public void Start()
        {
            _control.SetUserInfoLoading();
            RefreshSnapshot();
            RequestRefresh();
            _timer.Start();
        }

        public bool StartLogin()
        {
            _control.SetUserInfoLoading();
            UserInfoState current = _reader.Read(_path);
            _loginBaselineUpdatedAt = current.UpdatedAt;
            _loginBaselineStatus = current.Status;
            _loginInProgress = true;
            // The next refresh request is due about one second after the login starts. The file
            // itself is still read on every tick.
            _nextRefreshUtc = DateTime.UtcNow.AddSeconds(1);
            if (_service.RequestLogin())
                return true;
            // If the login request is rejected, the flag is cleared so that no window activation
            // happens later.
            _loginInProgress = false;
            return false;
        }

        public void ApplyTranslationQuota(int availableChars)
        {
            _pendingAvailableChars = availableChars;
            // The current updated-at value is stored so that a later rewrite of the file can be
            // recognised.
            _pendingQuotaBaselineUpdatedAt = _state != null ? _state.UpdatedAt ?? "" : "";
            if (_state != null && _state.LoggedIn)
            {
                _state.AvailableChars = availableChars;
                _control.SetUserInfo(_state);
            }
            _nextRefreshUtc = DateTime.MinValue;
            // Forces an immediate refresh. If the service is busy, the flag stays false, and the
            // next idle tick starts the refresh and sets the flag.
            _pendingQuotaRefreshStarted = !_service.IsBusy && RequestRefresh();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer.Dispose();
            _service.Dispose();
        }

        private void OnTimerTick(object sender, EventArgs args)
        {
            RefreshSnapshot();
            if (_service.IsBusy)
                return;
            if (DateTime.UtcNow >= _nextRefreshUtc)
            {
                bool started = RequestRefresh();
                if (_pendingAvailableChars.HasValue && started)
                    _pendingQuotaRefreshStarted = true;
            }
        }

        private void RefreshSnapshot()
        {
            UserInfoState state = _reader.Read(_path) ?? new UserInfoState();
            if (_pendingAvailableChars.HasValue)
            {
                // The pending quota is cleared when the file shows the same count, or when a
                // refresh started after the quota arrived has finished and the file has been
                // rewritten.
                bool refreshCompleted = _pendingQuotaRefreshStarted && !_service.IsBusy;
                bool quotaChanged = !string.Equals(state.UpdatedAt, _pendingQuotaBaselineUpdatedAt, StringComparison.Ordinal);
                if (state.AvailableChars == _pendingAvailableChars ||
                    (refreshCompleted && quotaChanged))
                {
                    _pendingAvailableChars = null;
                    _pendingQuotaBaselineUpdatedAt = "";
                    _pendingQuotaRefreshStarted = false;
                }
                else if (state.LoggedIn)
                {
                    // Until then, a logged-in user sees the pending count. For example, with 5000
                    // pending and the file still showing 8000 under the old updated-at value, 5000
                    // is displayed.
                    state.AvailableChars = _pendingAvailableChars;
                }
                // A refresh that finished without rewriting the file re-arms the process. The flag
                // is reset and the due time is cleared, so the next idle tick requests another
                // refresh.
                if (refreshCompleted && !quotaChanged)
                {
                    _pendingQuotaRefreshStarted = false;
                    _nextRefreshUtc = DateTime.MinValue;
                }
            }

            _state = state;
            bool loginChanged = !string.Equals(state.UpdatedAt, _loginBaselineUpdatedAt, StringComparison.Ordinal) ||
                !string.Equals(state.Status, _loginBaselineStatus, StringComparison.Ordinal);
            // The login is complete once the file has changed from the baseline and shows either
            // login_confirming or a logged-in user. AutoCAD is brought to the front once, and the
            // flag is then cleared.
            if (_loginInProgress && loginChanged && (state.Status == "login_confirming" || state.LoggedIn))
            {
                _loginInProgress = false;
                AutoCadWindowActivator.BringToFront();
            }
            _control.SetUserInfo(state);
        }

        /// <summary>
        /// Returns whether the service accepted the request, and schedules the next attempt to
        /// match.
        /// </summary>
        private bool RequestRefresh()
        {
            if (_service.RequestRefresh())
            {
                _nextRefreshUtc = DateTime.UtcNow.AddSeconds(60);
                return true;
            }
            _nextRefreshUtc = DateTime.UtcNow.AddSeconds(3);
            return false;
        }
    }
}
