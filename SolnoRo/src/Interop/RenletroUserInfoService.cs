/*
 * Starts the translator with --refresh-user-info or --login through a one-run-at-a-time runner. No
 * callback is passed, so the outcome reaches the palette only through the file it polls.
 */
using System;

namespace SolnoRo.Interop
{
    /// <summary>
    /// Both requests end in user-info.json, which the palette polls.
    /// </summary>
    public sealed class RenletroUserInfoService : IDisposable
    {
        private readonly RenletroTranslatorCommand _command = new RenletroTranslatorCommand();

        public bool IsBusy
        {
            get { return _command.IsBusy; }
        }

        public bool RequestRefresh()
        {
            // Returns false while either request of this service is still running, since both
            // share one command.
            return _command.Start(null, "--refresh-user-info");
        }

        public bool RequestLogin()
        {
            return _command.Start(null, "--login");
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
