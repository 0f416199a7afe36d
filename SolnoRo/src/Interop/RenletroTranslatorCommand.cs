using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Interop
{
    /// <summary>
    /// Runs the translator batch with one set of arguments at a time on a worker thread, the way
    /// TranslationJobLauncher runs a job; shared by the model, language and user info services.
    /// </summary>
    internal sealed class RenletroTranslatorCommand : IDisposable
    {
        private int _busy;
        private bool _disposed;

        public bool IsBusy
        {
            get { return _busy != 0; }
        }

        /// <summary>
        /// Starts nothing and returns false while a run is going, after Dispose or when no batch is
        /// found; else done later gets "" or why the run failed, on the worker thread.
        /// </summary>
        public bool Start(Action<string> done, params string[] arguments)
        {
            string batch = RenletroRuntimePathResolver.ResolveBatchPath();
            if (_disposed || string.IsNullOrWhiteSpace(batch) || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = Run(batch, arguments);
                // Cleared before done runs, so its caller can start the next request at once.
                Interlocked.Exchange(ref _busy, 0);
                done?.Invoke(error);
            });
            return true;
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private static string Run(string batch, string[] arguments)
        {
            try
            {
                using (Process process = Process.Start(TranslationJobLauncher.BuildStartInfo(batch, arguments)))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0 ? "" : "翻译服务运行失败（退出码 " + process.ExitCode + "）";
                }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                return "无法启动翻译服务：" + ex.Message;
            }
        }
    }
}
