/*
 * Converts pixel sizes designed at 96 DPI into device pixels for a given control. GetDpi tries the
 * window's own DPI, then the control's DeviceDpi, then the system DPI, and finally 96. A step's
 * value is used only if it is positive, and a missing native library or entry point falls through
 * to the next step. The Scale overloads pass that DPI to ScaleAtDpi.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolnoRo.Palette
{
    internal static class RenletroPaletteDpi
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetDpiForSystem();

        public static int Scale(Control control, int logicalPixels)
        {
            return ScaleAtDpi(GetDpi(control), logicalPixels);
        }

        public static Size Scale(Control control, Size logicalSize)
        {
            // Each dimension is scaled on its own, so GetDpi runs once for the width and once for
            // the height.
            return new Size(Scale(control, logicalSize.Width), Scale(control, logicalSize.Height));
        }

        public static int GetDpi(Control control)
        {
            // Checking IsHandleCreated first stops the read of Handle from creating the window
            // handle early; without a handle, the lookup goes straight to DeviceDpi.
            if (control != null && control.IsHandleCreated)
            {
                try
                {
                    // A result of 0 is not used, so the lookup moves on to the next source.
                    var windowDpi = (int)GetDpiForWindow(control.Handle);
                    if (windowDpi > 0)
                    {
                        return windowDpi;
                    }
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            }

            try
            {
                var deviceDpi = ReadDeviceDpi(control);
                if (deviceDpi > 0)
                {
                    return deviceDpi;
                }
            }
            catch (MissingMethodException)
            {
            }

            try
            {
                var systemDpi = (int)GetDpiForSystem();
                if (systemDpi > 0)
                {
                    return systemDpi;
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }

            return 96;
        }

        /// <summary>
        /// Kept apart because Mono's WinForms has no DeviceDpi: this method then fails to compile
        /// and GetDpi drops to the next step.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control)
        {
            return control != null ? control.DeviceDpi : 0;
        }

        public static int ScaleAtDpi(int dpi, int logicalPixels)
        {
            // A DPI below 96 is treated as 96, so sizes never shrink, and the result is at least
            // 1. For example, 10 px at 144 DPI gives 15, and 10 px at 120 DPI gives 12.5, which
            // Math.Round's default to-even rounding turns into 12.
            return Math.Max(1, (int)Math.Round(logicalPixels * Math.Max(96, dpi) / 96.0));
        }
    }
}
