using System;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Interop
{
    public sealed class RenletroModelService : IDisposable
    {
        private readonly RenletroTranslatorCommand _command = new RenletroTranslatorCommand();

        public bool IsBusy
        {
            get { return _command.IsBusy; }
        }

        public bool RequestRefresh(Action<TranslatorModelCatalog, string> done)
        {
            return Request(done, "--refresh-models");
        }

        /// <summary>
        /// An empty model goes back to the server default.
        /// </summary>
        public bool RequestSetModel(string model, Action<TranslatorModelCatalog, string> done)
        {
            return Request(done, "--set-model", (model ?? "").Trim());
        }

        public void Dispose()
        {
            _command.Dispose();
        }

        /// <summary>
        /// The catalog is read again after every run, so a failed run still hands on what the file
        /// holds.
        /// </summary>
        private bool Request(Action<TranslatorModelCatalog, string> done, params string[] arguments)
        {
            return _command.Start(error =>
            {
                TranslatorModelCatalog catalog = ModelInfoPathResolver.Read();
                done?.Invoke(catalog, !string.IsNullOrWhiteSpace(error) ? error : catalog == null ? "模型列表读取失败" : catalog.Error ?? "");
            }, arguments);
        }
    }
}
