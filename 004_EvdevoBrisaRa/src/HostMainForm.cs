/*
 * Provides a borderless, rounded-corner window that shows a screen panel beneath a custom title
 * bar, and keeps the window size tied to the panel's scale. In normal mode the form's padding acts
 * as the resize border: dragging it turns cursor distance into a new scale through SetScreenScale,
 * which resizes the window while holding the dragged corner's opposite edges. In full screen the
 * title bar lies over the screen panel and a timer slides it open or shut a few pixels per tick,
 * driven by mouse position. Nested strip, button, renderer and colour-table classes give the menus
 * their look and click behaviour.
 */
using System;
using System.Windows.Forms;
using Evdevo.BrisaRa.Properties;

namespace Evdevo.BrisaRa
{
  using System.ComponentModel;
  using System.Drawing;
  using System.Drawing.Drawing2D;

  public class HostMainForm : Form
  {
    /// <summary>
    /// Limits passed with every requested scale to GetBoundedValue in SetScreenScale.
    /// </summary>
    private const float MinimumScreenScale = 0.25f;
    private const float MaximumScreenScale = 2;

    private static readonly Padding MaximizedPadding = new Padding(0);
    private static readonly Padding NormalPadding = new Padding(9, 5, 9, 9);

    /// <summary>
    /// In full screen the title bar gets padding on all sides, and in a normal window only below,
    /// leaving room for the border line painted under it.
    /// </summary>
    private static readonly Padding TitleBarPanelMaximizedPadding = new Padding(4);
    private static readonly Padding TitleBarPanelNormalPadding = new Padding(0, 0, 0, 4);

    private static readonly Color BorderColor = Color.FromArgb(70, 70, 70);

    /// <summary>
    /// Milliseconds the timer waits before the title bar starts to open or to close in full screen.
    /// </summary>
    private const int ShowTitleBarDelay = 200;
    private const int HideTitleBarDelay = 1000;

    /// <summary>
    /// Each timer tick moves the title bar height by 2 pixels, 1 ms apart. The ticks stop on an
    /// exact match with 0 or 30, so the full-screen height must stay a multiple of this step: 30
    /// closes in 15 ticks.
    /// </summary>
    private const int TitleBarMoveStep = 2;
    private const int TitleBarMoveDelay = 1;

    private const int TitleBarMaximizedHeight = 30;
    private const int TitleBarNormalHeight = 26;

    private const int TitleMaximizedY = 6;
    private const int TitleNormalY = 2;

    private const float BorderThickness = 2;
    private const float BorderRadius = 8;

    /// <summary>
    /// Handled after the base WndProc, which opens the title bar's context menu at the cursor.
    /// </summary>
    private const int WM_POPUPSYSTEMMENU = 0x313;

    /// <summary>
    /// Width and height of everything around the screen panel (padding plus title bar). It turns a
    /// panel scale into a window size and back.
    /// </summary>
    private Size borderSize;
    /// <summary>
    /// Edges captured at mouse down for a resize drag. It is None whenever no drag is under way,
    /// and OnMouseMove uses that to tell hovering from resizing.
    /// </summary>
    private AnchorStyles resizeEdges;
    private Rectangle startWindowBounds;
    private Point startCursorLocation;
    /// <summary>
    /// Last screen position of a title-bar drag, or null when the window is not being moved.
    /// </summary>
    private Point? startMoveLocation;
    /// <summary>
    /// Direction of the title-bar animation that OnTimerTick carries out: true grows the bar, false
    /// shrinks it.
    /// </summary>
    private bool titleBarExpanding;
    private TransparentPanel titleBarPanel;
    private Timer timer;

    public HostMainForm()
    {
      // Opaque stops the background from being erased, so OnPaint must fill the whole client area
      // itself in both modes.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);

      Icon = WindowsClientResources.Icon;
      ForeColor = Color.White;

      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.CenterScreen;

      titleBarPanel = new TransparentPanel { Dock = DockStyle.Top };

      titleBarPanel.MouseEnter += OnTitleBarPanelMouseEnter;
      titleBarPanel.MouseLeave += OnTitleBarPanelMouseLeave;
      titleBarPanel.MouseDoubleClick += OnTitleBarPanelMouseDoubleClick;
      titleBarPanel.ContextMenuStrip = new ContextMenuStrip();

      Controls.Add(titleBarPanel);

      var mainMenuStrip = new MenuStripEx { Dock = DockStyle.Left, LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow, GripMargin = new Padding(0), Padding = new Padding(0) };
      titleBarPanel.Controls.Add(mainMenuStrip);
      MainMenuStrip = mainMenuStrip;

      var iconPictureBox = new PictureBox { Dock = DockStyle.Left, Width = 22, SizeMode = PictureBoxSizeMode.CenterImage, Image = Resources.Icon };
      // A left click on the icon opens the title bar's context menu at the cursor, and a double
      // click closes the form.
      iconPictureBox.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) SystemContextMenuStrip.Show(new Point(Cursor.Position.X, Cursor.Position.Y)); };
      iconPictureBox.MouseDoubleClick += (c, e) => Close();
      titleBarPanel.Controls.Add(iconPictureBox);

      SystemToolStrip = new ToolStripEx { Dock = DockStyle.Right, GripStyle = ToolStripGripStyle.Hidden, LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow, Padding = Padding.Empty };
      titleBarPanel.Controls.Add(SystemToolStrip);

      var titleLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
      titleLabel.Font = new Font(titleLabel.Font, FontStyle.Bold);
      titleLabel.MouseDoubleClick += OnTitleLabelMouseDoubleClick;
      titleLabel.MouseDown += OnTitleLabelMouseDown;
      titleLabel.MouseMove += OnTitleLabelMouseMove;
      titleLabel.MouseUp += OnTitleLabelMouseUp;
      titleBarPanel.Controls.Add(titleLabel);

      ScreenPanel = new ScreenPanel { Dock = DockStyle.Fill, BackColor = Color.Black };
      ScreenPanel.MouseMove += OnScreenPanelMouseMove;
      Controls.Add(ScreenPanel);

      timer = new Timer();
      timer.Tick += OnTimerTick;

      Fill = new TextureBrush(Resources.Background, WrapMode.Tile);

      // One renderer instance is shared by the menu strip, the system tool strip and the context
      // menu.
      MainMenuStrip.Renderer = SystemToolStrip.Renderer = titleBarPanel.ContextMenuStrip.Renderer = new ToolStripRenderer();

      titleBarPanel.Cursor = ScreenPanel.Cursor = Cursors.Default;

      // Applies the normal-window padding, title-bar height and docking order before borderSize is
      // measured on the next line.
      FullScreen = false;

      // Measured again in OnLoad, when the final layout is known.
      borderSize = Size - ScreenPanel.Size;

      TextChanged += (c, e) => titleLabel.Text = Text;

      // In full screen the line under the title bar is painted by the form, so its area is
      // repainted as the bar slides.
      titleBarPanel.SizeChanged += (c, e) => { if (FullScreen) Invalidate(titleBarPanel.Bounds); };

      // Hooks enter and leave on the controls that FindControls returns for the title bar, so
      // hovering the menu, icon or label keeps the bar open just as hovering the panel does.
      foreach (var control in HostExtensions.FindControls<Control>(titleBarPanel))
      {
        control.MouseEnter += OnTitleBarPanelMouseEnter;
        control.MouseLeave += OnTitleBarPanelMouseLeave;
      }

      // Passing all four edges centres the resized window on its previous bounds.
      SetScreenScale(1, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
    }

    public Brush Fill { get; set; }

    public ScreenPanel ScreenPanel { get; private set; }

    public ToolStrip SystemToolStrip { get; private set; }

    public ContextMenuStrip SystemContextMenuStrip { get { return titleBarPanel.ContextMenuStrip; } }

    protected override void WndProc(ref Message m)
    {
      base.WndProc(ref m);

      if (m.Msg == WM_POPUPSYSTEMMENU)
      {
        // Shown at the current cursor position, whichever message parameters arrived.
        var point = new Point(Cursor.Position.X, Cursor.Position.Y);
        SystemContextMenuStrip.Show(point);
      }
      else if (m.Msg == NativeMethods.WM_TIMER)
      {
        // The timer is one-shot: it is killed when it fires, so a form hidden later stays hidden.
        WindowsNative.KillTimer(Handle, m.WParam);
        // Only reached after ShowDelayed has started a native timer on this form's handle.
        base.Show();
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      // Recomputed here because the size and layout applied in the constructor may change before
      // the form first loads.
      borderSize = Size - ScreenPanel.Size;
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);

      if (FullScreen)
      {
        // With no Region the maximized window keeps square corners, while a normal window is
        // clipped to the rounded path built from the current client rectangle.
        Region = null;
        titleBarPanel.Invalidate();
      }
      else
      {
        using (var path = CreateRoundedPath(ClientRectangle, BorderRadius))
          Region = new Region(path);

        Invalidate();
      }
    }

    /// <summary>
    /// The timer's WM_TIMER arrives in WndProc, which kills the timer and shows the form. A call
    /// made while the form is already visible does nothing.
    /// </summary>
    public void ShowDelayed(int milliseconds)
    {
      if (!Visible)
        NativeMethods.SetTimer(Handle, IntPtr.Zero, (uint)milliseconds, IntPtr.Zero);
    }

    /// <summary>
    /// Full screen is the same thing as the Maximized window state. Setting it swaps padding,
    /// title-bar height and docking order, then rescales the panel.
    /// </summary>
    public bool FullScreen
    {
      get { return WindowState == FormWindowState.Maximized; }

      set
      {
        if (value)
        {
          Padding = MaximizedPadding;

          // WinForms docks from the end of the collection backwards. Here the panel docks first
          // and fills the form, then the title bar docks on top of it as an overlay. In normal
          // mode, index 0 makes the title bar dock first, so the panel fills only what is left.
          Controls.SetChildIndex(ScreenPanel, 1);

          titleBarPanel.Padding = TitleBarPanelMaximizedPadding;
          titleBarPanel.Height = TitleBarMaximizedHeight;

          WindowState = FormWindowState.Maximized;

          // Fits the scale to the maximized bounds, then arms the timer to start hiding the title
          // bar after 1000 ms.
          SetScreenScaleAuto(AnchorStyles.None);

          titleBarExpanding = false;
          timer.Interval = HideTitleBarDelay;
          timer.Enabled = true;
        }
        else
        {
          Padding = NormalPadding;

          Controls.SetChildIndex(ScreenPanel, 0);

          titleBarPanel.Padding = TitleBarPanelNormalPadding;
          titleBarPanel.Height = TitleBarNormalHeight;

          WindowState = FormWindowState.Normal;

          // Keeps the current window width. For example, a width of 978 with a border width of 18
          // over a screen width of 1920 gives a scale of 0.5.
          var scale = (float)(Size - borderSize).Width / ScreenPanel.ScreenSize.Width;
          SetScreenScale(scale, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

          timer.Enabled = false;
        }
      }
    }

    /// <summary>
    /// Picks the nearer vertical and the nearer horizontal edge, so the result is always one
    /// diagonal corner, with ties going to Bottom or Right. On an 800×600 form, the point (10, 590)
    /// has top 10 and bottom 10, giving Bottom; left 10 and right 790 give Left.
    /// </summary>
    private AnchorStyles GetResizeEdges(Point point)
    {
      int top = point.Y, left = point.X, right = Math.Abs(Width - point.X), bottom = Math.Abs(Height - point.Y);

      var resizeEdges = AnchorStyles.None;

      resizeEdges |= top < bottom ? AnchorStyles.Top : AnchorStyles.Bottom;
      resizeEdges |= left < right ? AnchorStyles.Left : AnchorStyles.Right;

      return resizeEdges;
    }

    /// <summary>
    /// Traces the four corner arcs clockwise from the top-left, each in a square of twice the
    /// radius (16 for a radius of 8). The fractional offsets move the arcs by sub-pixel amounts,
    /// which shapes both the window Region and the painted outline.
    /// </summary>
    private GraphicsPath CreateRoundedPath(RectangleF rectangle, float borderRadius)
    {
      float diameter = borderRadius * 2;
      var gPath = new GraphicsPath(FillMode.Winding);

      gPath.StartFigure();
      gPath.AddArc(rectangle.Left - 0.25f, rectangle.Top - 0.25f, diameter, diameter, 180, 90);
      gPath.AddArc(rectangle.Right - diameter - 0.75f, rectangle.Top - 0.25f, diameter, diameter, 270, 90);
      gPath.AddArc(rectangle.Right - diameter - 0.75f, rectangle.Bottom - diameter - 0.75f, diameter, diameter, 0, 90);
      gPath.AddArc(rectangle.Left - 0.25f, rectangle.Bottom - diameter - 0.75f, diameter, diameter, 90, 90);
      gPath.CloseFigure();

      return gPath;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      using (var borderBrush = new SolidBrush(BorderColor))
      using (var borderPen = new Pen(borderBrush, BorderThickness))
      {
        // Half the 2-pixel pen width. Insetting by it keeps the whole stroke inside the area being
        // drawn.
        var borderThickness = BorderThickness / 2;

        if (FullScreen)
        {
          e.Graphics.FillRectangle(Fill, ClientRectangle);

          // The line is centred 1 pixel above the title bar's bottom, so the stroke ends on its
          // last row.
          e.Graphics.DrawLine(borderPen, 0, titleBarPanel.Height - borderThickness, Width, titleBarPanel.Height - borderThickness);
        }
        else
        {
          var formBorderRectangle = RectangleF.Inflate(ClientRectangle, -borderThickness, -borderThickness);
          // The radius is reduced by the same inset, so the outline follows the curve of the
          // clipping region built in OnResize.
          var windowBorderPath = CreateRoundedPath(formBorderRectangle, BorderRadius - borderThickness);

          // Inflated by half the pen so the frame is drawn just around the screen panel rather
          // than over it.
          var windowBorderRectangle = RectangleF.Inflate(ScreenPanel.Bounds, borderThickness, borderThickness);

          e.Graphics.FillPath(Fill, windowBorderPath);
          e.Graphics.DrawPath(borderPen, windowBorderPath);
          e.Graphics.DrawRectangle(borderPen, windowBorderRectangle.X, windowBorderRectangle.Y, windowBorderRectangle.Width, windowBorderRectangle.Height);
          windowBorderPath.Dispose();
        }
      }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);

      // The form's own mouse events only come from areas not covered by child controls, that is
      // the padding border.
      resizeEdges = GetResizeEdges(e.Location);
      startWindowBounds = Bounds;
      startCursorLocation = PointToScreen(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);

      resizeEdges = AnchorStyles.None;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      if (resizeEdges == AnchorStyles.None)
      {
        var resizeEdges = GetResizeEdges(e.Location);

        // GetResizeEdges always returns one vertical and one horizontal edge, so one of the two
        // diagonal cursors is always chosen.
        if ((resizeEdges & (AnchorStyles.Top | AnchorStyles.Left)) == (AnchorStyles.Top | AnchorStyles.Left) ||
          (resizeEdges & (AnchorStyles.Bottom | AnchorStyles.Right)) == (AnchorStyles.Bottom | AnchorStyles.Right))
          Cursor = Cursors.SizeNWSE;
        else if ((resizeEdges & (AnchorStyles.Top | AnchorStyles.Right)) == (AnchorStyles.Top | AnchorStyles.Right) ||
          (resizeEdges & (AnchorStyles.Bottom | AnchorStyles.Left)) == (AnchorStyles.Bottom | AnchorStyles.Left))
          Cursor = Cursors.SizeNESW;
      }
      else
      {
        var currentCursorLocation = PointToScreen(e.Location);
        // Distance from the press point to the nearest window edge. Adding it back keeps the
        // grabbed edge under the cursor instead of jumping on the first move.
        var movedThreshold = Math.Min(Math.Min(startCursorLocation.X - startWindowBounds.Left, startWindowBounds.Right - startCursorLocation.X), Math.Min(startCursorLocation.Y - startWindowBounds.Top, startWindowBounds.Bottom - startCursorLocation.Y));

        // The anchor is the corner opposite the grabbed one, and sizes are measured from it.
        // Example: bounds 100..900 by 100..700 are grabbed at (895, 695), giving Bottom|Right and
        // a threshold of 5. Moving to (1000, 720) gives movedWidth 905 and movedHeight 625.
        var anchorX = (resizeEdges & AnchorStyles.Left) != 0 ? startWindowBounds.Right : startWindowBounds.Left;
        var anchorY = (resizeEdges & AnchorStyles.Top) != 0 ? startWindowBounds.Bottom : startWindowBounds.Top;

        var movedWidth = Math.Abs(anchorX - currentCursorLocation.X) + movedThreshold;
        var movedHeight = Math.Abs(anchorY - currentCursorLocation.Y) + movedThreshold;

        var cropRatio = (float)ScreenPanel.ScreenCropBounds.Width / ScreenPanel.ScreenCropBounds.Height;
        // Continuing the example with a 1920×1080 crop and a border of 18×40: (905 − 18) / 1.778 +
        // 40 rounds to 539. The larger value, 625, wins, so the scale becomes (625 − 40) / 1080 ≈
        // 0.54. The aspect ratio is always kept.
        var proposedWindowHeight = (int)Math.Round((movedWidth - borderSize.Width) / cropRatio + borderSize.Height);

        var finalWindowHeight = Math.Max(proposedWindowHeight, movedHeight);

        var scale = (float)(finalWindowHeight - borderSize.Height) / ScreenPanel.ScreenCropBounds.Height;

        SetScreenScale(scale, resizeEdges);
      }
    }

    public void SetScreenScaleAuto(AnchorStyles resizeEdges)
    {
      var maximalSize = Screen.FromControl(this).WorkingArea.Size;
      var attemptScale = 0f;

      // In full screen the crop is fitted inside the bounds. For example, 1920×1080 bounds with a
      // 1280×1024 crop give min(1.5, 1.05) = 1.05.
      if (FullScreen)
        attemptScale = Math.Min((float)Bounds.Width / ScreenPanel.ScreenCropBounds.Width, (float)Bounds.Height / ScreenPanel.ScreenCropBounds.Height);
      else
        for (int i = ClientConstants.StandardScreenScales.Length - 1; i >= 0; i--)
        {
          attemptScale = ClientConstants.StandardScreenScales[i];

          if (attemptScale <= 1 &&
            maximalSize.Width >= (FullScreen ? 0 : borderSize.Width) + ScreenPanel.ScreenCropBounds.Width * attemptScale &&
            maximalSize.Height >= (FullScreen ? 0 : borderSize.Height) + ScreenPanel.ScreenCropBounds.Height * attemptScale)
            break;
        }

      SetScreenScale(attemptScale, resizeEdges);
    }

    public void SetScreenScale(float attemptScale, AnchorStyles resizeEdges)
    {
      ScreenPanel.ScreenScale = Extensions.GetBoundedValue(MinimumScreenScale, attemptScale, MaximumScreenScale);

      // In full screen only the panel's scale changes, and the window bounds are left alone.
      if (!FullScreen)
      {
        var maximalSize = SystemInformation.VirtualScreen.Size;

        var previousBounds = Bounds;

        // The new window size is the scaled crop plus the border, capped at the virtual screen
        // size.
        var targetBounds = new Rectangle(previousBounds.Location, ScreenPanel.ScaledScreenCropSize + borderSize);
        targetBounds.Width = Math.Min(maximalSize.Width, targetBounds.Width);
        targetBounds.Height = Math.Min(maximalSize.Height, targetBounds.Height);

        // Both side edges centre the window, Left alone keeps the right edge fixed, and otherwise
        // the left edge stays. For example, a width going from 800 to 600 with both edges set
        // moves X by 400 − 300 = 100.
        if ((resizeEdges & AnchorStyles.Left) != 0 && (resizeEdges & AnchorStyles.Right) != 0)
          targetBounds.X += previousBounds.Width / 2 - targetBounds.Width / 2;
        else if ((resizeEdges & AnchorStyles.Left) != 0)
          targetBounds.X = previousBounds.Right - targetBounds.Width;

        if ((resizeEdges & AnchorStyles.Top) != 0 && (resizeEdges & AnchorStyles.Bottom) != 0)
          targetBounds.Y += previousBounds.Height / 2 - targetBounds.Height / 2;
        else if ((resizeEdges & AnchorStyles.Top) != 0)
          targetBounds.Y = previousBounds.Bottom - targetBounds.Height;

        // The position is only applied to a window in the Normal state, so other states keep their
        // place and receive only the new size.
        SetBounds(targetBounds.X, targetBounds.Y, targetBounds.Width, targetBounds.Height, BoundsSpecified.Width | BoundsSpecified.Height | (WindowState == FormWindowState.Normal ? BoundsSpecified.X | BoundsSpecified.Y : BoundsSpecified.None));
      }
    }

    private void OnTitleLabelMouseDoubleClick(object sender, MouseEventArgs e)
    {
      // Ends any drag begun by the first click of the double click before the mode flips.
      startMoveLocation = null;

      FullScreen = !FullScreen;
    }

    private void OnTitleLabelMouseDown(object sender, MouseEventArgs e)
    {
      if (!FullScreen)
        startMoveLocation = titleBarPanel.PointToScreen(e.Location);
    }

    private void OnTitleLabelMouseUp(object sender, MouseEventArgs e)
    {
      if (!FullScreen)
        startMoveLocation = null;
    }

    private void OnTitleBarPanelMouseEnter(object sender, EventArgs e)
    {
      // When the bar is already fully open, a pending hide is cancelled. Otherwise the bar starts
      // growing at once, unless a 1 ms expansion is already running.
      if (FullScreen)
        if (titleBarPanel.Height == TitleBarMaximizedHeight)
          timer.Enabled = false;
        else if (!titleBarExpanding || timer.Interval != TitleBarMoveDelay || !timer.Enabled)
        {
          timer.Interval = TitleBarMoveDelay;
          timer.Enabled = true;
          titleBarExpanding = true;
        }
    }

    private void OnTitleBarPanelMouseLeave(object sender, EventArgs e)
    {
      if (FullScreen)
        if (titleBarPanel.Height != 0 && !Bounds.Contains(Cursor.Position))
        {
          timer.Interval = HideTitleBarDelay;
          timer.Enabled = true;
          titleBarExpanding = false;
        }
    }

    private void OnTitleBarPanelMouseDoubleClick(object sender, EventArgs e)
    {
      if (FullScreen)
        FullScreen = false;
    }

    private void OnTitleLabelMouseMove(object sender, MouseEventArgs e)
    {
      if (startMoveLocation != null)
      {
        var point = titleBarPanel.PointToScreen(e.Location);
        // Both points come from the same conversion, so any fixed offset between the label and the
        // panel cancels in the difference. Only the cursor movement since the last event shifts
        // the window.
        Location += (Size)point - (Size)startMoveLocation.Value;
        startMoveLocation = point;
      }
    }

    private void OnScreenPanelMouseMove(object sender, MouseEventArgs e)
    {
      if (FullScreen)
        if (e.Y == 0)
        {
          if (titleBarPanel.Height != TitleBarMaximizedHeight && (!timer.Enabled || !titleBarExpanding))
          {
            timer.Interval = ShowTitleBarDelay;
            timer.Enabled = true;
            titleBarExpanding = true;
          }
        }
        else
        {
          if (titleBarPanel.Height != 0)
          {
            // Restarts the 1000 ms hide only when nothing is running or the bar was growing, so
            // repeated moves do not keep postponing a hide already pending.
            if (!timer.Enabled || titleBarExpanding)
            {
              timer.Interval = HideTitleBarDelay;
              timer.Enabled = true;
              titleBarExpanding = false;
            }
          }
          else
            timer.Enabled = false;
        }
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
      // The first tick comes after the show or hide delay. Later ticks switch to 1 ms and step the
      // height by 2 until it reaches exactly 30 or 0.
      if (titleBarExpanding)
        if (titleBarPanel.Height == TitleBarMaximizedHeight)
          timer.Enabled = false;
        else
        {
          titleBarPanel.Height += TitleBarMoveStep;
          timer.Interval = TitleBarMoveDelay;
        }
      else
        if (titleBarPanel.Height == 0)
          timer.Enabled = false;
        else
        {
          titleBarPanel.Height -= TitleBarMoveStep;
          timer.Interval = TitleBarMoveDelay;
        }
    }

    /// <summary>
    /// Adds a button with no drop-down arrow to the right-hand system strip. Its menu opens down
    /// and to the left, and the caller fills it through the returned item.
    /// </summary>
    public ToolStripDropDownItem AddSystemToolStripDropDownButton(string text, Image image)
    {
      var toolStripDropDownButton = new ToolStripDropDownButtonEx
      {
        Text = text,
        Image = image,

        Padding = new Padding(1, 0, 2, 0),
        DropDownDirection = ToolStripDropDownDirection.BelowLeft,
        ShowDropDownArrow = false,
      };

      SystemToolStrip.Items.Add(toolStripDropDownButton);

      return toolStripDropDownButton;
    }

    private class MenuStripEx : MenuStrip
    {
      protected override void WndProc(ref Message m)
      {
        base.WndProc(ref m);

        // disable menu activation at mouse up
        if (m.Msg == NativeMethods.WM_MOUSEACTIVATE && m.Result == (IntPtr)NativeMethods.MA_ACTIVATEANDEAT)
        {
          m.Result = (IntPtr)NativeMethods.MA_ACTIVATE;
        }
      }

      protected override ToolStripItem CreateDefaultItem(string text, Image image, EventHandler onClick)
      {
        // Adding an item with the text "-" creates a separator instead of a menu item.
        return text == "-" ? new ToolStripSeparator() : new ToolStripMenuItem(text, image, onClick);
      }

      private class ToolStripMenuItem : System.Windows.Forms.ToolStripMenuItem
      {
        public ToolStripMenuItem(string text, Image image, EventHandler onClick) : base(text, image, onClick)
        {
        }

        protected override ToolStripDropDown CreateDefaultDropDown()
        {
          var toolStripDropDown = base.CreateDefaultDropDown();
          toolStripDropDown.Opening += OnDropDownOpening;
          return toolStripDropDown;
        }

        /// <summary>
        /// A disabled item's drop-down is blocked twice: here, and by cancelling its Opening event
        /// below.
        /// </summary>
        protected override void OnDropDownShow(EventArgs e)
        {
          if (Enabled)
          {
            base.OnDropDownShow(e);
          }
        }

        private void OnDropDownOpening(object sender, CancelEventArgs e)
        {
          e.Cancel = !Enabled;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
          base.OnPaint(e);
        }
      }
    }

    private class ToolStripEx : ToolStrip
    {
      protected override void WndProc(ref Message m)
      {
        base.WndProc(ref m);

        // disable menu activation at mouse up
        if (m.Msg == NativeMethods.WM_MOUSEACTIVATE && m.Result == (IntPtr)NativeMethods.MA_ACTIVATEANDEAT)
        {
          m.Result = (IntPtr)NativeMethods.MA_ACTIVATE;
        }
      }
    }

    private class ToolStripDropDownButtonEx : ToolStripDropDownButton
    {
      private bool isOver;
      private bool canSelect;
      private Timer canSelectTimer;

      protected override void OnMouseEnter(EventArgs e)
      {
        isOver = true;
        canSelect = false;
        if (canSelectTimer != null)
          canSelectTimer.Enabled = false;

        base.OnMouseEnter(e);
      }

      protected override void OnMouseLeave(EventArgs e)
      {
        isOver = false;
        canSelect = false;
        if (canSelectTimer != null)
          canSelectTimer.Enabled = false;

        base.OnMouseLeave(e);
      }

      /// <summary>
      /// Returns false until the pointer has stayed over the button for 100 ms. The timer is
      /// created on first query, runs only while the pointer is over the button and the button is
      /// not yet selectable, and entering or leaving resets it.
      /// </summary>
      public override bool CanSelect
      {
        get
        {
          if (canSelectTimer == null)
          {
            canSelectTimer = new Timer { Interval = 100 };
            canSelectTimer.Tick += (c, e) =>
            {
              canSelect = true;
              canSelectTimer.Stop();
            };
          }

          canSelectTimer.Enabled = isOver && !canSelect;

          return canSelect;
        }
      }
    }

    private class ToolStripRenderer : ToolStripProfessionalRenderer
    {
      public ToolStripRenderer() : base(new ToolStripColorTable())
      {
      }

      protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
      {
        var bounds = new Rectangle(Point.Empty, e.Item.Size);

        // Items on drop-downs are inset 2 pixels on each side and 1 pixel at the bottom. The
        // pressed fill is painted over the selected fill, and both states get a border.
        if (e.Item.IsOnDropDown)
          bounds = new Rectangle(bounds.X + 2, bounds.Y, bounds.Width - 4, bounds.Height - 1);

        if (e.Item.Selected && e.Item.Enabled)
          using (var brush = new SolidBrush(ColorTable.MenuItemSelected))
            e.Graphics.FillRectangle(brush, bounds);

        if (e.Item.Pressed)
          using (var brush = new SolidBrush(ColorTable.MenuItemPressedGradientMiddle))
            e.Graphics.FillRectangle(brush, bounds);

        if (e.Item.Selected || e.Item.Pressed)
          using (var pen = new Pen(ColorTable.MenuItemBorder))
            e.Graphics.DrawRectangle(pen, bounds);
      }

      protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
      {
        // The check box spans 2 pixels beyond the image on each side and almost the full item
        // height.
        var bounds = new Rectangle(e.ImageRectangle.Left - 2, 1, e.ImageRectangle.Width + 4, e.Item.Height - 3);
        using (Brush brush = new SolidBrush(e.Item.Pressed ? ColorTable.CheckPressedBackground : e.Item.Selected ? ColorTable.CheckSelectedBackground : ColorTable.CheckBackground))
          e.Graphics.FillRectangle(brush, bounds);

        using (Pen pen = new Pen(ColorTable.ButtonSelectedBorder))
          e.Graphics.DrawRectangle(pen, bounds);

        var image = e.Image;
        if (!e.Item.Enabled)
          image = ToolStripRenderer.CreateDisabledImage(image);

        e.Graphics.DrawImage(image, e.ImageRectangle, new Rectangle(Point.Empty, e.ImageRectangle.Size), GraphicsUnit.Pixel);

        // The disabled copy is made for this one paint.
        if (image != e.Image)
          image.Dispose();
      }

      protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
      {
        // Only drop-downs get a background and border. Top-level strips draw neither, leaving
        // whatever the form painted beneath them.
        if (e.ToolStrip.IsDropDown)
          base.OnRenderToolStripBackground(e);
      }

      protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
      {
        if (e.ToolStrip.IsDropDown)
          base.OnRenderToolStripBorder(e);
      }

      protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
      {
        // Top-level strips use each item's ForeColor for text, and drop-downs keep the colour
        // table's default.
        if (!e.ToolStrip.IsDropDown)
          e.TextColor = e.Item.ForeColor;

        base.OnRenderItemText(e);
      }
    }

    /// <summary>
    /// Maps every overridden colour to one of three: black borders, dark highlight for selected,
    /// pressed and checked states, and light highlight for the image margin.
    /// </summary>
    private class ToolStripColorTable : ProfessionalColorTable
    {
      // Black
      private Color BorderColor { get { return Color.Black; } }
      private Color DarkHighlight { get { return SystemColors.ControlDark; } }
      private Color LightHighlight { get { return SystemColors.Control; } }

      public override Color ButtonCheckedGradientBegin { get { return DarkHighlight; } }
      public override Color ButtonCheckedGradientEnd { get { return DarkHighlight; } }
      public override Color ButtonCheckedGradientMiddle { get { return DarkHighlight; } }
      public override Color ButtonCheckedHighlight { get { return DarkHighlight; } }
      public override Color ButtonCheckedHighlightBorder { get { return BorderColor; } }
      public override Color ButtonPressedBorder { get { return BorderColor; } }
      public override Color ButtonPressedGradientBegin { get { return DarkHighlight; } }
      public override Color ButtonPressedGradientEnd { get { return DarkHighlight; } }
      public override Color ButtonPressedGradientMiddle { get { return DarkHighlight; } }
      public override Color ButtonPressedHighlight { get { return DarkHighlight; } }
      public override Color ButtonPressedHighlightBorder { get { return BorderColor; } }
      public override Color ButtonSelectedBorder { get { return BorderColor; } }
      public override Color ButtonSelectedGradientBegin { get { return DarkHighlight; } }
      public override Color ButtonSelectedGradientEnd { get { return DarkHighlight; } }
      public override Color ButtonSelectedGradientMiddle { get { return DarkHighlight; } }
      public override Color ButtonSelectedHighlight { get { return DarkHighlight; } }
      public override Color ButtonSelectedHighlightBorder { get { return BorderColor; } }

      public override Color CheckBackground { get { return DarkHighlight; } }
      public override Color CheckPressedBackground { get { return DarkHighlight; } }
      public override Color CheckSelectedBackground { get { return DarkHighlight; } }

      public override Color ImageMarginGradientBegin { get { return LightHighlight; } }
      public override Color ImageMarginGradientEnd { get { return LightHighlight; } }
      public override Color ImageMarginGradientMiddle { get { return LightHighlight; } }
      public override Color ImageMarginRevealedGradientBegin { get { return LightHighlight; } }
      public override Color ImageMarginRevealedGradientEnd { get { return LightHighlight; } }
      public override Color ImageMarginRevealedGradientMiddle { get { return LightHighlight; } }

      public override Color MenuBorder { get { return BorderColor; } }
      public override Color MenuItemBorder { get { return BorderColor; } }
      public override Color MenuItemPressedGradientBegin { get { return DarkHighlight; } }
      public override Color MenuItemPressedGradientEnd { get { return DarkHighlight; } }
      public override Color MenuItemPressedGradientMiddle { get { return DarkHighlight; } }
      public override Color MenuItemSelected { get { return DarkHighlight; } }
      public override Color MenuItemSelectedGradientBegin { get { return DarkHighlight; } }
      public override Color MenuItemSelectedGradientEnd { get { return DarkHighlight; } }

      public override Color ToolStripBorder { get { return BorderColor; } }
    }
  }
}
