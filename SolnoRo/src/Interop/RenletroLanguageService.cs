/*
 * Runs the translator's --refresh-languages command, then rereads the target-language list from
 * its info file, even after a failure. It passes the list and the error to the callback on the
 * worker thread.
 */
using System;
using System.Collections.Generic;
using SolnoRo.Config;
using SolnoRo.Core;

namespace SolnoRo.Interop
{
    public sealed class RenletroLanguageService : IDisposable
    {
        private readonly RenletroTranslatorCommand _command = new RenletroTranslatorCommand();

        public bool RequestRefresh(Action<IList<TranslationLanguageOption>, string> done)
        {
            return _command.Start(
                error => done?.Invoke(TranslatorLanguageCatalogReader.ReadTargetLanguages(LanguageInfoPathResolver.Resolve()), error),
                "--refresh-languages");
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
