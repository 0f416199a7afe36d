/*
 * Keeps the history list in step with a per-document history file by polling it once a second; the
 * WinForms timer ticks on the UI thread, so the view is updated there. SetDocumentName picks the
 * file and forces a reload, and Start refreshes at once and then begins polling. Refresh rereads
 * the file only when its last-write time changes, and passes at most five records to the view.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    public sealed class RenletroPaletteHistoryController : IDisposable
    {
        private readonly RenletroPaletteHistoryView _view;
        private readonly string _logRoot;
        private readonly Timer _timer;
        private string _historyPath = "";
        /// <summary>
        /// MinValue means nothing has been loaded yet, so the first refresh after a reset always
        /// reads the file.
        /// </summary>
        private DateTime _lastWriteTimeUtc = DateTime.MinValue;

        public RenletroPaletteHistoryController(RenletroPaletteHistoryView view)
        {
            _view = view;
            _logRoot = RenletroLogRootResolver.Resolve();
            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += OnTimerTick;
        }

        public void SetDocumentName(string documentName)
        {
            _historyPath = TranslationHistoryPathResolver.Resolve(documentName, _logRoot);
            // Resetting the stamp makes the next Refresh reload the file even when the new file
            // has the same write time as the old one.
            _lastWriteTimeUtc = DateTime.MinValue;
            Refresh();
        }

        public void Start()
        {
            Refresh();
            _timer.Start();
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
                if (string.IsNullOrWhiteSpace(_historyPath) || !File.Exists(_historyPath))
                {
                    _view.SetRecords(null);
                    return;
                }

                DateTime currentWriteTimeUtc = File.GetLastWriteTimeUtc(_historyPath);
                // If the write time is unchanged, the view already shows this content, so the read
                // is skipped.
                if (currentWriteTimeUtc == _lastWriteTimeUtc)
                    return;

                _lastWriteTimeUtc = currentWriteTimeUtc;
                // The stamp is stored before the read, so if this read throws, it is not retried
                // until the file is written again.
                _view.SetRecords(TranslationHistoryReader.Read(_historyPath, 5));
            }
            catch (IOException)
            {
                // I/O and access errors clear the list instead of escaping from the timer tick.
                _view.SetRecords(null);
            }
            catch (UnauthorizedAccessException)
            {
                _view.SetRecords(null);
            }
        }
    }
}
