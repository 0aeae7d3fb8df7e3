/*
 * Keeps the virtual screen bounds for a capture thread and updates them when Windows reports a
 * display settings change. On a real change it stores the new bounds, sets a flag that subclasses
 * read and clear through DesktopBoundsDirty, and calls Signal.
 */
using System;

namespace Evdevo.BrisaRa
{
    public abstract class DesktopCapturer : ThreadRunner
    {
        CoreRect desktopBounds;
        bool desktopBoundsDirty;

        public DesktopCapturer(CorePriority priority, bool rerunOnException)
            : base(priority, rerunOnException)
        {
            desktopBounds = System.Windows.Forms.SystemInformation.VirtualScreen.ToCoreRect();

            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }

        public override void Dispose()
        {
            // SystemEvents is static, so leaving this handler attached would keep the instance
            // reachable after disposal.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

            base.Dispose();
        }

        protected CorePoint DesktopOffset
        {
            get { return desktopBounds.Location; }
        }

        protected CoreSize DesktopSize
        {
            get { return desktopBounds.Size; }
        }

        protected bool DesktopBoundsDirty
        {
            get { return desktopBoundsDirty; }
            set { desktopBoundsDirty = value; }
        }

        void OnDisplaySettingsChanged(Object sender, EventArgs e)
        {
            var systemBounds = System.Windows.Forms.SystemInformation.VirtualScreen.ToCoreRect();
            // A settings change that leaves the virtual screen unchanged sets no flag and sends no
            // signal.
            if (systemBounds != desktopBounds)
            {
                desktopBounds = systemBounds;
                DesktopBoundsDirty = true;
                Signal();
            }
        }
    }
}
