using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public class BaseForm : Form, IApplicationActive, IServiceProvider
  {
    public BaseForm()
    {
      this.Font = WindowsConstants.DefaultFont;
    }

    public bool HideOnClose { get; set; }
    public Icon[] Icons { get; set; }
    protected override void CreateHandle()
    {
      base.CreateHandle();

      // For the small (0) and big (1) icon slots, picks the icon whose width is closest to the
      // system size; slots with no icon are skipped.
      foreach (Tuple<int, int, Icon> tuple in new Tuple<int, int>[]
      {
        Tuple.Create(0, SystemInformation.SmallIconSize.Width),
        Tuple.Create(1, SystemInformation.IconSize.Width)
      }
        .Select2(t => t.With(this.Icons.SafeEnumerate().OrderBy2(i => Math.Abs(i.Width - t.Item2)).FirstOrDefault2(null, (Icon)null)))
        .Where2(t => t.Item3 != null))
      {
        // WM_SETICON needs the handle, so this runs after base.CreateHandle.
        WindowsNative.SendMessage(this.Handle, 0x0080, (IntPtr)tuple.Item1, tuple.Item3.Handle);
      }
    }

    public bool IsApplicationActive { get; private set;}

    protected override void WndProc(ref Message m)
    {
      bool isHandled = false;

      if (m.Msg == 0x0112)
      {
        // WM_SYSCOMMAND; the low four bits of wParam are used by the system, so they are masked
        // off before comparing.
        WindowsNative.SC systemCommand = unchecked((WindowsNative.SC)((int)m.WParam & 0xfff0));

        isHandled |= this.OnSystemCommand(systemCommand);
      }
      else if (m.Msg == 0x001c)
      {
        // WM_ACTIVATEAPP: wParam 1 means this application became active.
        this.IsApplicationActive = m.WParam == (IntPtr)1;
        this.OnIsActiveChanged();
      }

      if (!isHandled)
      {
        base.WndProc(ref m);
      }
    }

    object IServiceProvider.GetService(Type serviceType)
    {
      // Answers for itself so children can query application activity without knowing this form
      // type.
      if (ReferenceEquals(serviceType, typeof(IApplicationActive)))
      {
        return this;
      }
      else
      {
        return this.GetService(serviceType);
      }
    }

    protected virtual void OnIsActiveChanged()
    {
      foreach (Control control in this.GetAllControls(true).OfType2<IInvalidateOnApplicationActiveChanged>().Cast2<Control>())
      {
        control.Invalidate();
      }
    }

    protected virtual bool OnSystemCommand(WindowsNative.SC systemCommand)
    {
      if (systemCommand == WindowsNative.SC.CLOSE)
      {
        if (this.HideOnClose)
        {
          this.Hide();

          // Returning true keeps the close command from reaching the base handler, so the form is
          // hidden instead of closed.
          return true;
        }
      }

      return false;
    }
  }
}
