using System;
using System.Linq;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
    public static partial class WindowsClientExtensions
    {
        /// <summary>
        /// The size of the whole desktop and each monitor's bounds within it, its top-left at 0,0.
        /// </summary>
        public static void GetDesktopDimensions(out CoreSize desktopSize, out CoreRect[] monitorBounds)
        {
            var virtualScreen = SystemInformation.VirtualScreen;
            desktopSize = virtualScreen.Size.ToCoreSize();
            monitorBounds = Screen.AllScreens.Select(s => s.Bounds.ToCoreRect() - virtualScreen.Location.ToCorePoint()).ToArray();
        }

        public static void ShowExceptionMessageBox(string title, Exception exception)
        {
            MessageBox.Show(exception.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Flashes the window's taskbar button when another window has the focus. Off Windows
        /// (no user32) nothing flashes.
        /// </summary>
        public static void FlashWindowIfNotForeground(this IntPtr windowHandle)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && NativeMethods.GetForegroundWindow() != windowHandle)
                NativeMethods.FlashWindow(windowHandle, true);
        }
    }
}
