// Stand-in for the user32 window timers and SendMessage off Windows (Mono on Linux has no
// user32): a WinForms timer delivers WM_TIMER to the window's WndProc, as Windows would.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  static class User32StandIn
  {
    static readonly Dictionary<Tuple<IntPtr, IntPtr>, Timer> timers = new Dictionary<Tuple<IntPtr, IntPtr>, Timer>();
    static int lastID = 0x7000;

    public static IntPtr SetTimer(IntPtr hWnd, IntPtr id, uint milliseconds)
    {
      if (id == IntPtr.Zero)
        id = (IntPtr)(++lastID);
      KillTimer(hWnd, id);
      Timer timer = new Timer { Interval = (int)Math.Max(1u, milliseconds) };
      timer.Tick += delegate { SendMessage(hWnd, 0x0113, id, IntPtr.Zero); };
      timers[Tuple.Create(hWnd, id)] = timer;
      timer.Start();
      return id;
    }

    public static bool KillTimer(IntPtr hWnd, IntPtr id)
    {
      Timer timer;
      if (!timers.TryGetValue(Tuple.Create(hWnd, id), out timer))
        return false;
      timer.Dispose();
      timers.Remove(Tuple.Create(hWnd, id));
      return true;
    }

    public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
    {
      // A control's window forwards to the control's WndProc.
      NativeWindow window = NativeWindow.FromHandle(hWnd);
      if (window == null)
        return IntPtr.Zero;
      Message message = Message.Create(hWnd, msg, wParam, lParam);
      object[] arguments = { message };
      window.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Message).MakeByRefType() }, null).Invoke(window, arguments);
      return ((Message)arguments[0]).Result;
    }
  }
}
