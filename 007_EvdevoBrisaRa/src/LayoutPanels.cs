using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Stacks its children along LayoutOrientation, each at its preferred length and the full
  /// breadth; the last child takes what length is left.
  /// </summary>
  public class StackLayoutPanel : BorderedLayoutPanel, IMeasureSizeControl
  {
    public StackLayoutPanel()
    {
      this.BorderEdges = BorderEdges.None;
    }

    public virtual Size MeasureSize(Size proposedSize)
    {
      Control[] visibleChildren = this.GetVisibleChildren().ToArray2();
      // Width holds the horizontal borders and padding, Height the vertical ones.
      Size bordersAndPaddingSize = this.GetBordersAndPaddingSize(visibleChildren.Length);
      Size innerSize = this.LayoutOrientation == Orientation.Vertical
        ? new Size(Math.Max(0, proposedSize.Width - bordersAndPaddingSize.Width), 0)
        : new Size(0, Math.Max(0, proposedSize.Height - bordersAndPaddingSize.Height));
      int length = 0;
      int breadth = 0;

      foreach (Control child in visibleChildren)
      {
        Size childSize = child.GetPreferredSize(innerSize);
        length += this.LayoutOrientation == Orientation.Vertical ? childSize.Height : childSize.Width;
        breadth = Math.Max(breadth, this.LayoutOrientation == Orientation.Vertical ? childSize.Width : childSize.Height);
      }

      return (this.LayoutOrientation == Orientation.Vertical ? new Size(breadth, length) : new Size(length, breadth)) + bordersAndPaddingSize;
    }

    protected override void OnLayoutReal(Control[] visibleChildren, int layoutX, int layoutY, int layoutWidth, int layoutHeight, Size borderSize, int borderIncrement)
    {
      int position = this.LayoutOrientation == Orientation.Vertical ? layoutY : layoutX;
      int remaining = this.LayoutOrientation == Orientation.Vertical ? layoutHeight : layoutWidth;

      for (int i = 0; i < visibleChildren.Length; i++)
      {
        Control child = visibleChildren[i];
        Size childSize = child.GetPreferredSize(this.LayoutOrientation == Orientation.Vertical ? new Size(layoutWidth, 0) : new Size(0, layoutHeight));
        int length = this.LayoutOrientation == Orientation.Vertical ? childSize.Height : childSize.Width;

        if (i == visibleChildren.Length - 1)
          length = Math.Max(length, remaining);

        if (this.LayoutOrientation == Orientation.Vertical)
          child.SetBounds(layoutX, position, layoutWidth, length);
        else
          child.SetBounds(position, layoutY, length, layoutHeight);

        position += length + borderIncrement;
        remaining -= length;
      }
    }
  }

  /// <summary>
  /// Gives every child the same share of the length, and the full breadth.
  /// </summary>
  public class DistributedLayoutPanel : BorderedLayoutPanel, IMeasureSizeControl
  {
    public DistributedLayoutPanel()
    {
      this.BorderEdges = BorderEdges.None;
    }

    public virtual Size MeasureSize(Size proposedSize)
    {
      Control[] visibleChildren = this.GetVisibleChildren().ToArray2();
      Size bordersAndPaddingSize = this.GetBordersAndPaddingSize(visibleChildren.Length);
      int length = 0;
      int breadth = 0;

      foreach (Control child in visibleChildren)
      {
        Size childSize = child.GetPreferredSize(Size.Empty);
        length = Math.Max(length, this.LayoutOrientation == Orientation.Vertical ? childSize.Height : childSize.Width);
        breadth = Math.Max(breadth, this.LayoutOrientation == Orientation.Vertical ? childSize.Width : childSize.Height);
      }

      length *= visibleChildren.Length;

      return (this.LayoutOrientation == Orientation.Vertical ? new Size(breadth, length) : new Size(length, breadth)) + bordersAndPaddingSize;
    }

    protected override void OnLayoutReal(Control[] visibleChildren, int layoutX, int layoutY, int layoutWidth, int layoutHeight, Size borderSize, int borderIncrement)
    {
      if (visibleChildren.Length == 0)
        return;

      int length = this.LayoutOrientation == Orientation.Vertical ? layoutHeight : layoutWidth;

      for (int i = 0; i < visibleChildren.Length; i++)
      {
        // Spreads the remainder over the first children, so the shares add up to the length.
        int start = length * i / visibleChildren.Length + i * borderIncrement;
        int share = length * (i + 1) / visibleChildren.Length - length * i / visibleChildren.Length;

        if (this.LayoutOrientation == Orientation.Vertical)
          visibleChildren[i].SetBounds(layoutX, layoutY + start, layoutWidth, share);
        else
          visibleChildren[i].SetBounds(layoutX + start, layoutY, share, layoutHeight);
      }
    }
  }

  /// <summary>
  /// An image and a line of text side by side; HideText leaves only the image.
  /// </summary>
  public class LabelPanel : LayoutPanel, IMeasureSizeControl
  {
    Image image;
    bool hideText;

    public LabelPanel()
    {
      this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
      this.Padding = Theme.LabelPanelPadding;
    }

    public Image Image
    {
      get { return this.image; }
      set { this.image = value; this.OnContentChanged(); }
    }

    public bool HideText
    {
      get { return this.hideText; }
      set { if (Extensions.SetValue(ref this.hideText, value)) this.OnContentChanged(); }
    }

    protected override void OnTextChanged(EventArgs e)
    {
      base.OnTextChanged(e);
      this.OnContentChanged();
    }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      this.OnContentChanged();
    }

    /// <summary>
    /// A new size changes the preferred sizes up the tree, so the layout runs again from the
    /// topmost layout panel.
    /// </summary>
    void OnContentChanged()
    {
      this.Invalidate();
      if (this.Parent != null)
        this.Parent.PerformLayout(this, "Size");
      LayoutPanel topLayoutPanel = null;
      foreach (LayoutPanel layoutPanel in this.GetAncestors().OfType2<LayoutPanel>())
        topLayoutPanel = layoutPanel;
      if (topLayoutPanel != null)
        topLayoutPanel.PerformLayout(null, "Immediate");
    }

    protected bool IsTextShown
    {
      get { return !this.HideText && !string.IsNullOrEmpty(this.Text); }
    }

    public virtual Size MeasureSize(Size proposedSize)
    {
      Size size = Size.Empty;

      if (this.Image != null)
        size = this.Image.Size;

      if (this.IsTextShown)
      {
        // With a width given the text wraps inside it; otherwise it stays on one line.
        int textWidth = proposedSize.Width > 0 ? Math.Max(1, proposedSize.Width - this.Padding.Horizontal - (this.Image == null ? 0 : this.Image.Width + Theme.IconTitleSpacing)) : int.MaxValue;
        Size textSize = TextRenderer.MeasureText(this.Text, this.Font, new Size(textWidth, int.MaxValue), this.GetTextFormatFlags(proposedSize.Width > 0)) + Theme.TitleMeasureAdjustment;
        size = new Size(size.Width + (this.Image == null ? 0 : Theme.IconTitleSpacing) + textSize.Width, Math.Max(size.Height, textSize.Height));
      }

      return size + this.Padding.Size;
    }

    protected virtual TextFormatFlags GetTextFormatFlags(bool wordBreak)
    {
      return TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | (wordBreak ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    protected virtual Color GetPaintForeColor()
    {
      return this.ForeColor;
    }

    protected virtual ImageAttributes GetImageAttributes()
    {
      return null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      Rectangle contentBounds = new Rectangle(this.Padding.Left, this.Padding.Top, this.Width - this.Padding.Horizontal, this.Height - this.Padding.Vertical);
      Size contentSize = this.MeasureSize(new Size(this.Width, 0)) - this.Padding.Size;
      // The content is centered when there is no text to start from the left.
      int x = this.IsTextShown ? contentBounds.X : contentBounds.X + Math.Max(0, (contentBounds.Width - contentSize.Width) / 2);

      if (this.Image != null)
      {
        Rectangle imageBounds = new Rectangle(x, contentBounds.Y + (contentBounds.Height - this.Image.Height) / 2, this.Image.Width, this.Image.Height);
        ImageAttributes imageAttributes = this.GetImageAttributes();
        if (imageAttributes == null)
          e.Graphics.DrawImage(this.Image, imageBounds);
        else
          e.Graphics.DrawImage(this.Image, imageBounds, 0, 0, this.Image.Width, this.Image.Height, GraphicsUnit.Pixel, imageAttributes);
        x += this.Image.Width + Theme.IconTitleSpacing;
      }

      if (this.IsTextShown)
        TextRenderer.DrawText(e.Graphics, this.Text, this.Font, new Rectangle(x, contentBounds.Y, contentBounds.Right - x, contentBounds.Height), this.GetPaintForeColor(), this.GetTextFormatFlags(contentSize.Height > this.Font.Height * 3 / 2));
    }
  }

  /// <summary>
  /// A button for one command and its argument: it asks the nearest ICommandHandler ancestor for
  /// its state on every UI update and hands the command to it when clicked. Its text comes from
  /// the resource "Command" + command (+ argument) unless set.
  /// </summary>
  public class CommandButtonPanel : LabelPanel, IUpdateUserInterface
  {
    CommandState commandState = CommandState.Available;
    bool isMouseOver;
    bool isMouseDown;

    public CommandButtonPanel(Command command)
      : this(command, null)
    {
    }

    public CommandButtonPanel(Command command, object commandArgument)
    {
      this.Command = command;
      this.CommandArgument = commandArgument;
      this.Cursor = Cursors.Hand;
      this.Text = ClientResources.GetString("Command" + command + commandArgument);
      this.BackColor = Theme.ButtonBackColor;
      this.ForeColor = Theme.ButtonForeColor;
    }

    public Command Command { get; private set; }
    public object CommandArgument { get; private set; }

    public CommandState CommandState
    {
      get { return this.commandState; }
    }

    void IUpdateUserInterface.UpdateUserInterface()
    {
      CommandState commandState = this.DemandServiceFromAncestors<ICommandHandler>().QueryCommandState(this.Command, this.CommandArgument);
      bool isVisible = (commandState & CommandState.Invisible) == 0;

      if (this.GetVisible() != isVisible)
        this.Visible = isVisible;

      if (Extensions.SetValue(ref this.commandState, commandState))
        this.UpdateColors();
    }

    bool IsEnabled
    {
      get { return (this.commandState & (CommandState.Available | CommandState.Selected)) != 0; }
    }

    void UpdateColors()
    {
      if (!this.IsEnabled)
      {
        this.BackColor = Theme.ButtonDisabledBackColor;
        this.ForeColor = Theme.ButtonDisabledForeColor;
      }
      else if (this.isMouseDown)
      {
        this.BackColor = Theme.ButtonActiveBackColor;
        this.ForeColor = Theme.ButtonActiveForeColor;
      }
      else if ((this.commandState & CommandState.Selected) != 0)
      {
        this.BackColor = Theme.ButtonSelectedBackColor;
        this.ForeColor = Theme.ButtonSelectedForeColor;
      }
      else if (this.isMouseOver)
      {
        this.BackColor = Theme.ButtonHoverBackColor;
        this.ForeColor = Theme.ButtonHoverForeColor;
      }
      else
      {
        this.BackColor = Theme.ButtonBackColor;
        this.ForeColor = Theme.ButtonForeColor;
      }

      this.Invalidate();
    }

    protected override ImageAttributes GetImageAttributes()
    {
      if (this.IsEnabled)
        return null;
      ImageAttributes imageAttributes = new ImageAttributes();
      imageAttributes.SetColorMatrix(Theme.ButtonDisabledImageColorMatrix);
      return imageAttributes;
    }

    protected override TextFormatFlags GetTextFormatFlags(bool wordBreak)
    {
      return base.GetTextFormatFlags(false) | (this.Image == null ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
      base.OnMouseEnter(e);
      this.isMouseOver = true;
      this.UpdateColors();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);
      this.isMouseOver = this.isMouseDown = false;
      this.UpdateColors();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      this.isMouseDown = e.Button == MouseButtons.Left;
      this.UpdateColors();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      this.isMouseDown = false;
      this.UpdateColors();
    }

    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);
      this.PerformCommand();
    }

    /// <summary>
    /// Hands the command to the nearest handler, as a click does, when the button is enabled.
    /// </summary>
    public void PerformCommand()
    {
      if (this.IsEnabled)
      {
        this.DemandServiceFromAncestors<ICommandHandler>().ProcessCommand(this.Command, this.CommandArgument, this);

        // The handler may have changed what every button shows.
        Control top = this.GetAncestors().FirstOrDefault2(c => c.Parent == null && !(c is IChildControl), null);
        if (top != null)
          top.UpdateVisibleControlsUserInterfaces(true);
      }
    }
  }

  /// <summary>
  /// A titled group: the feature's title and description from the resources
  /// ("Feature" + name + "Title"/"Description") over a row of its command buttons.
  /// </summary>
  public class FeaturePanel : StackLayoutPanel
  {
    string featureName;
    Tuple<Command, object>[] commands;

    public FeaturePanel(string featureName, params Tuple<Command, object>[] commands)
    {
      this.featureName = featureName;
      this.commands = commands;
      this.LayoutOrientation = Orientation.Vertical;
      this.BackColor = Theme.ControlPanelBackColor;
      this.Padding = new Padding(Theme.DialogStackPanelPadding);
    }

    protected override Control[] CreateChildControls()
    {
      List<Control> controls = new List<Control>();
      controls.Add(new LabelPanel { Text = ClientResources.GetString("Feature" + this.featureName + "Title"), Font = new Font(WindowsConstants.DefaultFontFamily, Theme.FeaturePanelTitleTextSize, FontStyle.Bold), Padding = new Padding(0, 0, 0, 2) });

      string description = ClientResources.GetString("Feature" + this.featureName + "Description");
      if (!string.IsNullOrEmpty(description))
        controls.Add(new LabelPanel { Text = description, Font = new Font(WindowsConstants.DefaultFontFamily, Theme.FeaturePanelDescriptionTextSize), Padding = new Padding(0, 0, 0, 4) });

      controls.Add(Theme.CreateHorizontalButtonPanel(this.commands));
      return controls.ToArray();
    }
  }

  /// <summary>
  /// Picker for a monitor: a button for all monitors (argument -1) over the monitors drawn as
  /// buttons where they stand on the desktop (argument: the monitor's index).
  /// </summary>
  public class MonitorButtonPanel : StackLayoutPanel
  {
    Command command;
    Rectangle[] monitorBounds = new Rectangle[0];
    MonitorGridPanel monitorGridPanel;

    public MonitorButtonPanel(Command command)
    {
      this.command = command;
      this.LayoutOrientation = Orientation.Vertical;
      this.BorderEdges = BorderEdges.Inner;
      this.BackColor = Theme.ToolStripDropDownBackColor;
    }

    public void SetDesktopMonitors(Rectangle[] monitorBounds)
    {
      this.monitorBounds = monitorBounds ?? new Rectangle[0];
      this.EnsureChildControlsCreated();
      this.monitorGridPanel.SetMonitors(this.command, this.monitorBounds);
      this.PerformLayout(this, "Size");
    }

    protected override Control[] CreateChildControls()
    {
      CommandButtonPanel allButtonPanel = new CommandButtonPanel(this.command, -1) { Text = ClientResources.GetString("ShareAllMonitorsText") };
      this.monitorGridPanel = new MonitorGridPanel();
      this.monitorGridPanel.SetMonitors(this.command, this.monitorBounds);
      return new Control[] { allButtonPanel, this.monitorGridPanel };
    }

    class MonitorGridPanel : LayoutPanel, IMeasureSizeControl
    {
      Rectangle[] monitorBounds = new Rectangle[0];
      Rectangle desktopBounds;

      public MonitorGridPanel()
      {
        this.SuppressDefaultLayout = true;
        this.Padding = new Padding(4);
      }

      public void SetMonitors(Command command, Rectangle[] monitorBounds)
      {
        this.monitorBounds = monitorBounds;
        this.desktopBounds = Rectangle.Empty;
        foreach (Rectangle bounds in monitorBounds)
          this.desktopBounds = this.desktopBounds.IsEmpty ? bounds : Rectangle.Union(this.desktopBounds, bounds);

        this.Controls.Clear();
        for (int i = 0; i < monitorBounds.Length; i++)
          this.Controls.Add(new CommandButtonPanel(command, i) { Text = (i + 1).ToString(), Padding = Padding.Empty });
      }

      float GetScale(int width)
      {
        if (this.desktopBounds.Width <= 0 || this.desktopBounds.Height <= 0)
          return 0f;
        // The grid fits the given width, and no taller than the maximum height.
        float scale = (float)Math.Max(1, width - this.Padding.Horizontal) / this.desktopBounds.Width;
        return Math.Min(scale, (float)Theme.MaxMonitorGridHeight / this.desktopBounds.Height);
      }

      public Size MeasureSize(Size proposedSize)
      {
        int width = proposedSize.Width > 0 ? proposedSize.Width : (int)(Theme.MaxMonitorGridHeight * Theme.MonitorAspectRatio);
        float scale = this.GetScale(width);
        return new Size(width, (int)(this.desktopBounds.Height * scale) + this.Padding.Vertical);
      }

      protected override void OnLayoutReal(Control[] visibleChildren)
      {
        float scale = this.GetScale(this.Width);
        int offsetX = this.Padding.Left + Math.Max(0, (this.Width - this.Padding.Horizontal - (int)(this.desktopBounds.Width * scale)) / 2);

        for (int i = 0; i < this.Controls.Count && i < this.monitorBounds.Length; i++)
        {
          Rectangle bounds = this.monitorBounds[i];
          // One pixel apart, so neighbouring monitors show as separate buttons.
          this.Controls[i].SetBounds(
            offsetX + (int)((bounds.X - this.desktopBounds.X) * scale) + 1,
            this.Padding.Top + (int)((bounds.Y - this.desktopBounds.Y) * scale) + 1,
            Math.Max(1, (int)(bounds.Width * scale) - 2),
            Math.Max(1, (int)(bounds.Height * scale) - 2));
        }
      }
    }
  }
}
