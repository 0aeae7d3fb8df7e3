using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// The example program opens the internal panels too.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ClientExamples")]

namespace Evdevo.BrisaRa
{
  public static class WindowsConstants
  {
    public static readonly FontFamily DefaultFontFamily = SystemFonts.MessageBoxFont.FontFamily;
    public static readonly Font DefaultFont = new Font(DefaultFontFamily, 9f);
  }

  /// <summary>
  /// Connection state of the client's endpoint, shown by the status panel.
  /// </summary>
  public enum EndPointStatus
  {
    Stopped,
    Connecting,
    Negotiating,
    WaitingOnEndPoint,
    Connected,
    ConnectionFailed,
    SleepingForRetry,
    SleepingForFreeSlot,
    SleepingForFreeLicense,
  }

  public static partial class ClientConstants
  {
    public static ClientResourceManager Resources
    {
      get { return ClientResourceManager.Instance; }
    }
  }

  /// <summary>
  /// The user32 calls of the client. Off Windows they go to the stand-in in stubs/.
  /// </summary>
  public static class WindowsNative
  {
    public enum SC
    {
      SIZE = 0xF000,
      MOVE = 0xF010,
      MINIMIZE = 0xF020,
      MAXIMIZE = 0xF030,
      CLOSE = 0xF060,
      RESTORE = 0xF120,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
      public int X;
      public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;

      public CoreRect ToCoreRect()
      {
        return new CoreRect(Left, Top, Right - Left, Bottom - Top);
      }
    }

    static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    [DllImport("user32", EntryPoint = "SetTimer")]
    static extern IntPtr SetTimerNative(IntPtr hWnd, IntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc);

    [DllImport("user32", EntryPoint = "KillTimer")]
    static extern bool KillTimerNative(IntPtr hWnd, IntPtr uIDEvent);

    [DllImport("user32", EntryPoint = "SendMessage")]
    static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Returns the timer's ID: nIDEvent, or a new one when nIDEvent is zero.
    /// </summary>
    public static IntPtr SetTimer(IntPtr hWnd, IntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc)
    {
      return IsWindows ? SetTimerNative(hWnd, nIDEvent, uElapse, lpTimerFunc) : User32StandIn.SetTimer(hWnd, nIDEvent, uElapse);
    }

    public static bool KillTimer(IntPtr hWnd, IntPtr uIDEvent)
    {
      return IsWindows ? KillTimerNative(hWnd, uIDEvent) : User32StandIn.KillTimer(hWnd, uIDEvent);
    }

    public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
    {
      return IsWindows ? SendMessageNative(hWnd, msg, wParam, lParam) : User32StandIn.SendMessage(hWnd, msg, wParam, lParam);
    }
  }

  public static partial class WindowsClientExtensions
  {
    public static Color CreateGray(int level)
    {
      return Color.FromArgb(level, level, level);
    }

    /// <summary>
    /// Adds amount to each channel, clamped to 0-255; a negative amount darkens.
    /// </summary>
    public static Color Lighten(this Color color, float amount)
    {
      Func<int, int> lighten = c => (int)Math.Max(0f, Math.Min(255f, c + amount));
      return Color.FromArgb(color.A, lighten(color.R), lighten(color.G), lighten(color.B));
    }

    /// <summary>
    /// A resource string "#RRGGBB" or a color name; an absent or bad value gives Color.Empty.
    /// </summary>
    public static Color TryGetColor(ClientResourceManager resourceManager, string name)
    {
      string value = Extensions.TryGet(() => resourceManager.GetString(name));
      if (string.IsNullOrEmpty(value))
        return Color.Empty;
      int argb;
      if (value.StartsWith("#") && int.TryParse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
        return Color.FromArgb(value.Length <= 7 ? unchecked((int)0xFF000000) | argb : argb);
      return Color.FromName(value);
    }

    public static Image ExtractEmbeddedResourceToImage(Type type, string name)
    {
      Stream stream = type.Assembly.GetManifestResourceStream(type, name);
      return stream == null ? null : Image.FromStream(stream);
    }

    /// <summary>
    /// Preferred size of a layout panel: what it measures (IMeasureSizeControl), with its fixed
    /// preferred width or height put in, then clamped to the proposed size when it asks for that.
    /// </summary>
    public static Size GetPreferredSize(LayoutPanel layoutPanel, Size proposedSize)
    {
      IMeasureSizeControl measureSizeControl = layoutPanel as IMeasureSizeControl;
      Size size = measureSizeControl != null ? measureSizeControl.MeasureSize(proposedSize) : layoutPanel.Size;

      if (layoutPanel.PreferredWidth > 0)
        size.Width = layoutPanel.PreferredWidth;
      if (layoutPanel.PreferredHeight > 0)
        size.Height = layoutPanel.PreferredHeight;

      if (layoutPanel.ClampPreferredSize)
      {
        if (proposedSize.Width > 0 && proposedSize.Width < int.MaxValue)
          size.Width = Math.Min(size.Width, proposedSize.Width);
        if (proposedSize.Height > 0 && proposedSize.Height < int.MaxValue)
          size.Height = Math.Min(size.Height, proposedSize.Height);
      }

      return size;
    }

    /// <summary>
    /// Creates and saves a WMI object of the given class with the given properties.
    /// </summary>
    public static ManagementObject CreateAndPutWmiObject(string className, Dictionary<string, object> properties)
    {
      using (ManagementClass managementClass = new ManagementClass(className))
      {
        ManagementObject managementObject = managementClass.CreateInstance();
        foreach (KeyValuePair<string, object> property in properties)
          managementObject[property.Key] = property.Value;
        managementObject.Put();
        return managementObject;
      }
    }
  }
}
