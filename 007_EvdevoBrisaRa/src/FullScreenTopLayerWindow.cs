using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// A click-through layer over the whole desktop. Derived classes draw on a surface the size of
  /// the virtual screen, which is shown in a borderless top-most window where TransparentColor is
  /// see-through and the rest has the given Opacity (0-255). The class itself is a window for
  /// messages such as WM_TIMER, received in WndProc.
  /// </summary>
  public abstract class FullScreenTopLayerWindow : NativeWindow, IDisposable
  {
    readonly LayerForm layerForm;
    Bitmap surface;

    protected FullScreenTopLayerWindow()
    {
      this.TransparentColor = Color.FromArgb(255, 0, 255);
      this.CreateHandle(new CreateParams { Caption = string.Empty });
      this.layerForm = new LayerForm(this);
    }

    public Color TransparentColor { get; private set; }

    public int Opacity
    {
      get { return (int)Math.Round(this.layerForm.Opacity * 255); }
      set { this.layerForm.Opacity = value / 255.0; }
    }

    /// <summary>
    /// What was last painted, in virtual screen coordinates.
    /// </summary>
    public Image Surface
    {
      get { return this.surface; }
    }

    public void Show()
    {
      this.layerForm.Bounds = SystemInformation.VirtualScreen;
      this.layerForm.Show();
    }

    public void Hide()
    {
      this.layerForm.Hide();
    }

    /// <summary>
    /// Lets the derived class paint; the surface is blank at first and after the virtual screen
    /// changed size, otherwise it holds the last painting.
    /// </summary>
    public void Refresh()
    {
      Rectangle virtualScreen = SystemInformation.VirtualScreen;
      bool isBlank = false;

      if (this.surface == null || this.surface.Size != virtualScreen.Size)
      {
        if (this.surface != null)
          this.surface.Dispose();
        this.surface = new Bitmap(virtualScreen.Width, virtualScreen.Height);
        isBlank = true;
      }

      using (Graphics graphics = Graphics.FromImage(this.surface))
      {
        if (isBlank)
          graphics.Clear(this.TransparentColor);

        Rectangle[] screensBounds = Array.ConvertAll(Screen.AllScreens, s => new Rectangle(s.Bounds.Location - (Size)virtualScreen.Location, s.Bounds.Size));
        this.Paint(graphics, isBlank, virtualScreen.Location, screensBounds);
      }

      this.layerForm.Invalidate();
    }

    protected abstract void Paint(Graphics graphics, bool isBlank, Point nativeOffset, Rectangle[] screensBounds);

    public void Dispose()
    {
      this.layerForm.Dispose();
      if (this.surface != null)
        this.surface.Dispose();
      // Mono looks a destroyed handle up as a control's, which a plain window is not; there the
      // handle is only let go.
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        this.DestroyHandle();
      else
        this.ReleaseHandle();
    }

    class LayerForm : Form
    {
      readonly FullScreenTopLayerWindow owner;

      public LayerForm(FullScreenTopLayerWindow owner)
      {
        this.owner = owner;
        this.FormBorderStyle = FormBorderStyle.None;
        this.ShowInTaskbar = false;
        this.TopMost = true;
        this.StartPosition = FormStartPosition.Manual;
        this.BackColor = this.TransparencyKey = owner.TransparentColor;
        this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
      }

      protected override bool ShowWithoutActivation
      {
        get { return true; }
      }

      protected override CreateParams CreateParams
      {
        get
        {
          CreateParams createParams = base.CreateParams;
          // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW: clicks go through to the windows below.
          createParams.ExStyle |= 0x20 | 0x80;
          return createParams;
        }
      }

      protected override void OnPaint(PaintEventArgs e)
      {
        if (this.owner.surface != null)
          e.Graphics.DrawImageUnscaled(this.owner.surface, 0, 0);
      }
    }
  }
}
