/*
 * Moves keyboard focus to AutoCAD's main application window.
 */
using Autodesk.AutoCAD.ApplicationServices;

namespace SolnoRo.Interop
{
    public static class AutoCadWindowActivator
    {
        public static void BringToFront()
        {
            Application.MainWindow.Focus();
        }
    }
}
