/*
 * A static entry point that owns the one AutoCAD palette set and connects it to the job, model,
 * language and settings services. Initialize subscribes to document, system-variable, theme and
 * job events once. EnsurePalette builds the control and its three polling controllers lazily, the
 * first time the palette is shown or a translation is started. Each document activation sends the
 * resolved document path to the control, status and history controllers, and asks the job service
 * whether a result can be applied. Catalog and settings callbacks may arrive off the UI thread, so
 * they are marshalled onto the control before they touch it. Dispose unsubscribes the handlers and
 * releases the controllers and the palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using SolnoRo.Config;
using SolnoRo.Core;
using SolnoRo.Interop;

namespace SolnoRo.Palette
{
    public static class RenletroPaletteHost
    {
        /// <summary>
        /// The client version is appended to this base title by BuildPaletteTitle.
        /// </summary>
        private const string PaletteBaseTitle = "示例ACAD翻译";
        /// <summary>
        /// These services are created with the class and stay alive until Dispose.
        /// </summary>
        private static readonly RenletroTranslationJobService JobService = new RenletroTranslationJobService();
        private static readonly RenletroModelService ModelService = new RenletroModelService();
        private static readonly RenletroLanguageService LanguageService = new RenletroLanguageService();
        private static readonly RenletroPaletteSettingsController SettingsController = new RenletroPaletteSettingsController();

        private static PaletteSet _palette;
        private static RenletroPaletteControl _control;
        private static RenletroPaletteStatusController _statusController;
        private static RenletroPaletteUserInfoController _userInfoController;
        private static RenletroPaletteHistoryController _historyController;
        /// <summary>
        /// A fixed identifier passed to the PaletteSet constructor, so that each build of the
        /// palette set uses the same identity.
        /// </summary>
        private static readonly Guid PaletteGuid = new Guid("c76f3d8b-1b3b-4d9c-9c5b-5e91f1e8d7a4");
        /// <summary>
        /// Prevents Initialize from subscribing the handlers twice. Dispose resets it.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized)
                return;
            _initialized = true;

            RenletroPaletteTheme.RefreshFromAutoCAD();
            RenletroPaletteTheme.ThemeChanged += OnPaletteThemeChanged;
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            Application.SystemVariableChanged += OnSystemVariableChanged;
            JobService.ApplyLatestAvailabilityChanged += OnApplyLatestAvailabilityChanged;
            // The locally stored language list is applied first so that target languages are
            // available at once, and then a fresh list is requested. The callback ignores the
            // error, and ApplyLanguageCatalog skips null or empty lists, so a failed refresh keeps
            // the earlier catalog.
            ApplyLanguageCatalog(TranslatorLanguageCatalogReader.ReadTargetLanguages(LanguageInfoPathResolver.Resolve()));
            LanguageService.RequestRefresh((IList<TranslationLanguageOption> languages, string error) => ApplyLanguageCatalog(languages));
            // If the palette has not been built yet, the control and controllers are null here, so
            // only the job service's availability check takes effect.
            UpdateDocumentName(Application.DocumentManager.MdiActiveDocument);
        }

        public static void Show()
        {
            EnsurePalette();
            UpdateDocumentName(Application.DocumentManager.MdiActiveDocument);
            _palette.Visible = true;
            // The title is rebuilt on every show, so it reflects the client version read at that
            // moment.
            RefreshPaletteTitle();
        }

        public static void Hide()
        {
            if (_palette != null)
                _palette.Visible = false;
        }

        public static void Toggle()
        {
            // A palette that is hidden or not yet built leads to Show, which builds it when
            // needed.
            if (_palette != null && _palette.Visible)
                Hide();
            else
                Show();
        }

        public static void ReShow()
        {
            Show();
        }

        /// <summary>
        /// The message goes to two places. The control shows it at once, and the status controller
        /// keeps it as a three-second notice so that its polling does not overwrite it straight
        /// away.
        /// </summary>
        public static void SetStatus(string message)
        {
            if (_control != null)
                _control.SetStatus(message);
            if (_statusController != null)
                _statusController.SetNotice(message);
        }

        public static void StartNetTranslation()
        {
            // The palette is built first because the login check depends on the user info
            // controller that EnsurePalette creates.
            EnsurePalette();
            if (_userInfoController == null || !_userInfoController.IsLoggedIn)
            {
                // When the user is not logged in, the login flow is started. The status text
                // depends on whether the login service accepted the request.
                SetStatus(_userInfoController != null && _userInfoController.StartLogin() ? "请先登录" : "登录服务未安装");
                return;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                if (_control != null)
                    _control.SetStatus("没有活动图纸");
                return;
            }

            // The translation and apply-mode settings are copied from the current settings state.
            // SetStatus serves as the job's progress callback.
            JobService.Start(document, SetStatus, new TranslationTaskSettings
            {
                Translation = SettingsController.State.Translation,
                ApplyMode = SettingsController.State.ApplyMode
            });
        }

        public static void ApplyLatest()
        {
            JobService.ApplyLatest(Application.DocumentManager.MdiActiveDocument, SetStatus);
        }

        public static void Dispose()
        {
            // The services are disposed whether or not Initialize ran. The event handlers are
            // removed only when it did.
            JobService.Dispose();
            ModelService.Dispose();
            LanguageService.Dispose();
            if (_initialized)
            {
                Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                Application.SystemVariableChanged -= OnSystemVariableChanged;
                RenletroPaletteTheme.ThemeChanged -= OnPaletteThemeChanged;
                JobService.ApplyLatestAvailabilityChanged -= OnApplyLatestAvailabilityChanged;
                _initialized = false;
            }
            if (_control != null)
                _control.ActionRequested -= OnActionRequested;
            if (_control != null)
                _control.ApplyModeChanged -= OnApplyModeChanged;
            SettingsController.StateChanged -= OnSettingsStateChanged;
            if (_statusController != null)
                _statusController.AvailableCharsChanged -= OnAvailableCharsChanged;
            // The controllers stop their timers before the control they write into is disposed.
            // The palette set is disposed last, and every field is nulled.
            if (_statusController != null)
                _statusController.Dispose();
            _statusController = null;
            if (_userInfoController != null)
                _userInfoController.Dispose();
            _userInfoController = null;
            if (_historyController != null)
                _historyController.Dispose();
            _historyController = null;
            if (_control != null)
                _control.Dispose();
            _control = null;
            if (_palette != null)
                _palette.Dispose();
            _palette = null;
        }

        private static void EnsurePalette()
        {
            if (_palette != null)
                return;

            _control = new RenletroPaletteControl();
            // The control is created and given the saved settings before it is added to the
            // palette set.
            _control.ActionRequested += OnActionRequested;
            _control.ApplyModeChanged += OnApplyModeChanged;
            SettingsController.StateChanged += OnSettingsStateChanged;
            ApplySettingsState(SettingsController.State);
            // Applying the latest result stays disabled until the job service reports availability
            // through OnApplyLatestAvailabilityChanged.
            _control.SetApplyLatestAvailable(false);

            string title = BuildPaletteTitle();
            _palette = new PaletteSet(title, "RENLETRO_PALETTE", PaletteGuid);
            _palette.MinimumSize = new Size(320, 360);
            _palette.Size = new Size(360, 560);
            _palette.Add("翻译", _control);
            _palette.Name = title;

            _userInfoController = new RenletroPaletteUserInfoController(_control);
            _userInfoController.Start();
            _statusController = new RenletroPaletteStatusController(_control);
            _statusController.AvailableCharsChanged += OnAvailableCharsChanged;
            // The document path is set before Start, so the first status refresh is matched
            // against the active drawing.
            _statusController.SetDocumentPath(AcadDocumentPathResolver.Resolve(Application.DocumentManager.MdiActiveDocument));
            _statusController.Start();
            // The model catalog stored on disk is shown first, and then a refresh is requested.
            // The refresh callback may run on another thread, and ApplyModelCatalog handles that.
            ApplyModelCatalog(ModelInfoPathResolver.Read());
            ModelService.RequestRefresh((TranslatorModelCatalog catalog, string error) => ApplyModelCatalog(catalog));
            _historyController = new RenletroPaletteHistoryController(_control.HistoryView);
            _historyController.SetDocumentName(Application.DocumentManager.MdiActiveDocument != null ? Application.DocumentManager.MdiActiveDocument.Name : "");
            _historyController.Start();
        }

        private static string BuildPaletteTitle()
        {
            // Leading v or V characters are removed and the result is trimmed. For example, "v2.0"
            // becomes "2.0" and the title ends in " v2.0". A blank version gives the base title
            // alone.
            string version = RenletroExternalLinks.GetClientVersion().TrimStart('v', 'V').Trim();
            if (!string.IsNullOrWhiteSpace(version))
                return PaletteBaseTitle + " v" + version;
            return PaletteBaseTitle;
        }

        private static void RefreshPaletteTitle()
        {
            if (_palette != null)
                _palette.Name = BuildPaletteTitle();
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs args)
        {
            UpdateDocumentName(args.Document);
        }

        /// <summary>
        /// A null document gives an empty name. Controllers that have not been built yet are
        /// skipped, but the job service is always asked to recheck whether a result can be applied.
        /// </summary>
        private static void UpdateDocumentName(Document document)
        {
            if (_control != null)
                _control.SetDocumentName(document != null ? document.Name : "");
            string documentPath = AcadDocumentPathResolver.Resolve(document);
            if (_statusController != null)
                _statusController.SetDocumentPath(documentPath);
            if (_historyController != null)
                _historyController.SetDocumentName(documentPath);
            JobService.RefreshApplyLatestAvailability(document);
        }

        private static void OnApplyModeChanged(TranslationApplyMode mode)
        {
            // If the new mode cannot be saved, the control is set back to the stored mode so that
            // the UI matches the persisted setting.
            if (!SettingsController.SetApplyMode(mode))
            {
                if (_control != null)
                    _control.SetApplyMode(SettingsController.State.ApplyMode);
                SetStatus("应用方式保存失败");
                return;
            }

            SetStatus(mode == TranslationApplyMode.UserLocation
                ? "已设置：翻译完成后自动指定位置"
                : "已设置：翻译完成后原位自动应用");
        }

        private static void OnApplyLatestAvailabilityChanged(bool available)
        {
            if (_control != null)
                _control.SetApplyLatestAvailable(available);
        }

        private static void OnAvailableCharsChanged(int availableChars)
        {
            if (_userInfoController != null)
                _userInfoController.ApplyTranslationQuota(availableChars);
        }

        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs args)
        {
            // Only COLORTHEME changes cause the theme to be read again. The theme's ThemeChanged
            // event then restyles the control through OnPaletteThemeChanged.
            if (args == null || !string.Equals(args.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                return;
            RenletroPaletteTheme.RefreshFromAutoCAD();
        }

        private static void OnPaletteThemeChanged(object sender, EventArgs args)
        {
            if (_control != null)
                _control.ApplyTheme();
        }

        private static void OnActionRequested(string key)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // The translate and apply actions queue AutoCAD commands on the active document
            // instead of calling the job service directly. The _. prefix selects the built-in
            // English command name, and the trailing space submits the command.
            if (key == "translate_net")
            {
                if (document != null)
                    document.SendStringToExecute("_.RENLETRO_TRANSLATE ", true, false, false);
                return;
            }
            if (key == "apply")
            {
                if (document != null)
                    document.SendStringToExecute("_.RENLETRO_TR_APPLY ", true, false, false);
                return;
            }
            if (key == "login")
            {
                if (_control != null)
                    _control.SetStatus(_userInfoController != null && _userInfoController.StartLogin() ? "正在打开登录页面" : "登录服务未安装");
                return;
            }
            if (key == "settings")
            {
                // The dialog is modal. After it closes, the model catalog is read from disk again,
                // so any change made in the dialog reaches the control.
                using (RenletroPaletteSettingsDialog dialog = new RenletroPaletteSettingsDialog(ModelService, SettingsController))
                    dialog.ShowDialog();
                ApplyModelCatalog(ModelInfoPathResolver.Read());
                return;
            }
            // Any other key is treated as a link key for RenletroExternalLinks.
            if (_control != null)
                _control.SetStatus(RenletroExternalLinks.Open(key) ? "已打开网页" : "网页地址无效");
        }

        private static void ApplyModelCatalog(TranslatorModelCatalog catalog)
        {
            // Catalogs that arrive before the palette exists, or after the control has been
            // disposed, are dropped.
            if (catalog == null || _control == null || _control.IsDisposed)
                return;
            try
            {
                // InvokeRequired can only be trusted once the control has a handle. Without a
                // handle, the catalog is applied on the calling thread. BeginInvoke reposts this
                // same method, and it then runs on the UI thread.
                if (_control.IsHandleCreated && _control.InvokeRequired)
                {
                    _control.BeginInvoke(new Action(() => ApplyModelCatalog(catalog)));
                    return;
                }

                SettingsController.SetModelCatalog(catalog);
                _control.SetSelectedModel(catalog);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static void ApplyLanguageCatalog(IList<TranslationLanguageOption> languages)
        {
            // An empty list is ignored, so a failed fetch never clears the languages already
            // known.
            if (languages == null || languages.Count == 0)
                return;

            TranslationLanguageCatalog.SetTargetLanguages(languages);
        }

        private static void OnSettingsStateChanged(RenletroPaletteSettingsState state)
        {
            if (state == null || _control == null || _control.IsDisposed)
                return;
            try
            {
                // Uses the same marshalling as ApplyModelCatalog: with a handle and a foreign
                // thread, the state is reposted to the UI thread.
                if (_control.IsHandleCreated && _control.InvokeRequired)
                {
                    _control.BeginInvoke(new Action(() => ApplySettingsState(state)));
                    return;
                }
                ApplySettingsState(state);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static void ApplySettingsState(RenletroPaletteSettingsState state)
        {
            if (state == null || _control == null || _control.IsDisposed)
                return;
            _control.SetSelectedModel(state.ModelCatalog);
            _control.SetTranslationSettings(state.Translation);
            _control.SetApplyMode(state.ApplyMode);
        }
    }
}
