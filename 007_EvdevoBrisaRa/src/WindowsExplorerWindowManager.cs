/*
 * Opens an Explorer window on a path and keeps its handle. If the stored handle is still valid,
 * activation only flashes that window. Otherwise it lists all top-level windows, starts
 * explorer.exe with /n and the path, then polls every 10 ms for up to 10 seconds for a new window
 * whose class is in ExplorerWindowClassNames. Refreshing posts a command to that window's
 * SHELLDLL_DefView child, so it needs the handle found during activation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Evdevo.BrisaRa
{
    public class WindowsExplorerWindowManager : IExplorerWindowManager
    {
        Func<String> pathProvider;
        IntPtr explorerWindowHandle;

        public WindowsExplorerWindowManager(Func<String> pathProvider)
        {
            this.pathProvider = pathProvider.AssertArgumentNonNull();
        }

        public void RefreshExplorerWindow()
        {
            // While the handle is zero, FindWindowEx searches the top-level windows instead of a
            // child.
            var classWindowHandle = NativeMethods.FindWindowEx(explorerWindowHandle, IntPtr.Zero, "SHELLDLL_DefView", null);
            NativeMethods.PostMessage(classWindowHandle, NativeMethods.WM_COMMAND, (IntPtr)28931, IntPtr.Zero);
        }

        public void ActivateExplorerWindow()
        {
            if (explorerWindowHandle == IntPtr.Zero || !NativeMethods.IsWindow(explorerWindowHandle))
            {
                // Clearing a stale handle lets the loop below use zero to mean "not found yet".
                explorerWindowHandle = IntPtr.Zero;

                // Windows that exist before the launch are recorded so that Explorer windows
                // already open are never picked.
                var previousWindowHandles = new List<IntPtr>();
                var classNameBuilder = new StringBuilder(32);

                NativeMethods.EnumWindowsProc enumBeforeWindowsProc =
                    delegate(IntPtr handle, IntPtr lParam)
                    {
                        previousWindowHandles.Add(handle);
                        return true;
                    };

                NativeMethods.EnumWindowsProc enumAfterWindowsProc =
                    delegate(IntPtr handle, IntPtr lParam)
                    {
                        // Returning false stops EnumWindows at the first match. The buffer is
                        // reused and holds 32 characters, so longer class names are cut off.
                        if (!previousWindowHandles.Contains(handle) && NativeMethods.GetClassName(handle, classNameBuilder, classNameBuilder.Capacity) != 0 && Array.IndexOf(ClientConstants.ExplorerWindowClassNames, classNameBuilder.ToString()) != -1)
                        {
                            explorerWindowHandle = handle;
                            return false;
                        }

                        return true;
                    };

                var path = pathProvider();

                path.EnsureDirectoryExists();

                try
                {
                    NativeMethods.EnumWindows(enumBeforeWindowsProc, IntPtr.Zero);

                    // Deadline is ten seconds from now: starting at 5000 ms, polling stops at
                    // 15000.
                    var timeout = Toolkit.Instance.GetMillisecondCount() + 10000L;

                    var explorerProcess = new Process
                    {
                        StartInfo =
                            {
                                FileName = "explorer.exe",
                                Arguments = "/n,\"" + path + "\""
                            }
                    };

                    explorerProcess.Start();
                    // Disposing frees only the Process object; Explorer keeps running.
                    explorerProcess.Dispose();

                    do
                    {
                        Thread.Sleep(10);

                        NativeMethods.EnumWindows(enumAfterWindowsProc, IntPtr.Zero);

                        if (explorerWindowHandle != IntPtr.Zero)
                            break;
                    }
                    while (Toolkit.Instance.GetMillisecondCount() < timeout);
                }
                catch (Exception ex)
                {
                    // Failures are traced and swallowed, so the handle can stay zero.
                    Toolkit.Instance.TraceHandledException(ex);
                }
            }
            else
                explorerWindowHandle.FlashWindowIfNotForeground();
        }
    }
}
