using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Panel whose children are built lazily and whose layout can be deferred to the nearest
  /// deferring ancestor.
  /// </summary>
  public class LayoutPanel : Panel, IPreferredWidthHeightControl, IClampPreferredSizeControl, IDeferredLayoutControl
  {
    public virtual int PreferredWidth { get; set; }
    public virtual int PreferredHeight { get; set; }
    public virtual bool ClampPreferredSize { get; set; }

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
      return WindowsClientExtensions.GetPreferredSize(this, proposedSize);
    }

    protected override void OnParentChanged(EventArgs e)
    {
      base.OnParentChanged(e);

      // Children are created once the panel has a parent, not in the constructor, so derived
      // constructors have run first.
      this.EnsureChildControlsCreated();
    }

    protected void RecreateChildControls()
    {
      this.Controls.Clear();
      this.EnsureChildControlsCreated();
    }

    protected void EnsureChildControlsCreated()
    {
      // Runs only on an empty panel; RecreateChildControls clears first to force a rebuild.
      if (!this.HasChildren)
      {
        Control[] childControls = this.CreateChildControls();
        this.Controls.AddRange(childControls);

        this.OnChildControlsCreated();
      }
    }

    protected virtual void OnChildControlsCreated()
    {
    }

    protected virtual Control[] CreateChildControls()
    {
      return new Control[0];
    }

    protected override void SetVisibleCore(bool value)
    {
      // Read before the base call, which changes visibility.
      bool isChanged = value != this.GetVisible();

      base.SetVisibleCore(value);

      if (isChanged)
      {
        if (this.Parent != null)
        {
          // Tells the parent that a child's real visibility changed, so its layout runs even
          // though no bounds changed.
          this.Parent.PerformLayout(null, "VisibleReal");
        }
      }
    }

    public void ScheduleOrPerformLayout()
    {
      LayoutEventArgs e = new LayoutEventArgs(null, null);
      this.ScheduleOrPerformLayout(e);
    }

    public void ScheduleOrPerformLayout(LayoutEventArgs e)
    {
      switch (this.ScheduleDeferredLayout())
      {
        // Layout is only reset now; the real pass runs later through the "Deferred" reason.
        case ScheduleDeferredLayoutResult.Scheduled:
          {
            this.OnLayoutReset(e);
            break;
          }
        case ScheduleDeferredLayoutResult.Immediate:
          {
            this.OnLayoutReset(e);
            this.OnLayoutReal(e);

            break;
          }
        // Any other result skips layout entirely.
        default:
          {
            break;
          }
      }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
      switch (e.AffectedProperty)
      {
        // Ordinary triggers go through scheduling; other affected properties are ignored.
        case null:
        case "Parent":
        case "Bounds":
        case "Size":
        case "VisibleReal":
          {
            this.ScheduleOrPerformLayout(e);

            break;
          }
        case "Deferred":
          {
            this.OnLayoutReal(e);
            // The scheduled pass has run, so the next request reaches the ancestor again.
            this.IsDeferredLayoutScheduled = false;

            break;
          }
        case "Immediate":
          {
            this.OnLayoutReset(e);
            this.OnLayoutReal(e);
            // Forced immediate layout satisfies any pending schedule, so the flag is cleared.
            this.IsDeferredLayoutScheduled = false;

            break;
          }
      }
    }

    protected virtual void OnLayoutReset(LayoutEventArgs e)
    {
    }

    public bool IsDeferredLayoutScheduled { get; private set; }

    public EventHandler<EventArgs> LayoutReal;

    protected virtual void OnLayoutReal(LayoutEventArgs e)
    {
      Extensions.RaiseEvent(this, this.LayoutReal, EventArgs.Empty);

      Control[] visibleChildren = this.GetVisibleChildren().ToArray2();
      this.OnLayoutReal(visibleChildren);

      if (!this.SuppressDefaultLayout)
      {
        base.OnLayout(e);
      }

      // Runs after this panel has placed its children, so descendants lay out against final
      // bounds.
      this.PerformLayoutOnScheduledDescendents();
    }

    public bool SuppressDefaultLayout { get; set; }

    protected virtual void OnLayoutReal(Control[] visibleChildren)
    {
    }

    public virtual ScheduleDeferredLayoutResult ScheduleDeferredLayout()
    {
      // Already pending; scheduling again would reach the ancestor twice.
      if (this.IsDeferredLayoutScheduled)
      {
        return ScheduleDeferredLayoutResult.Scheduled;
      }
      else
      {
        // Only the nearest deferring ancestor is asked; with none, layout runs at once.
        IDeferredLayoutControl deferredLayoutControl = this.GetAncestors().OfType2<IDeferredLayoutControl>().FirstOrDefault2(null, null);

        ScheduleDeferredLayoutResult scheduleDeferredLayoutResult = deferredLayoutControl == null ? ScheduleDeferredLayoutResult.Immediate : deferredLayoutControl.ScheduleDeferredLayout();

        if (scheduleDeferredLayoutResult == ScheduleDeferredLayoutResult.Scheduled)
        {
          this.IsDeferredLayoutScheduled = true;
        }

        return scheduleDeferredLayoutResult;
      }
    }
  }

  public abstract class BorderedLayoutPanel : LayoutPanel
  {
    public BorderedLayoutPanel()
    {
      this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);

      this.LayoutOrientation = Orientation.Vertical;
      this.BorderThickness = 1;
      this.BorderColor = SystemColors.ControlDark;

      // Derived panels place children themselves; the base layout engine would override them.
      this.SuppressDefaultLayout = true;
    }

    public Color BorderColor { get; set; }
    public int BorderThickness { get; set; }
    public BorderEdges BorderEdges { get; set; }
    public virtual Orientation LayoutOrientation { get; set; }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
      base.OnPaintBackground(e);

      if (this.BorderThickness > 0 && this.BorderEdges != BorderEdges.None)
      {
        // With no padding the border color fills everything; children cover all but the border
        // gaps.
        if (this.Padding.Size == Size.Empty)
        {
          e.Graphics.Clear(this.BorderColor);
        }
        else
        {
          using (SolidBrush borderBrush = new SolidBrush(this.BorderColor))
          {
            e.Graphics.FillRectangle(borderBrush, this.Padding.Left, this.Padding.Top, this.Width - this.Padding.Horizontal, this.Height - this.Padding.Vertical);
          }
        }
      }
    }

    /// <summary>
    /// Space taken by borders and padding, width along the layout axis. Horizontal, 3 children,
    /// Inner, Left and Right, thickness 1, no padding: width 2+2=4, height 0.
    /// </summary>
    protected Size GetBordersAndPaddingSize(int visibleChildCount)
    {
      int nonLayoutBorderLength = 0;
      int layoutBorderLength = 0;

      if ((this.BorderEdges & BorderEdges.Inner) != 0 && visibleChildCount > 1)
      {
        if (this.LayoutOrientation == Orientation.Horizontal)
        {
          layoutBorderLength += visibleChildCount - 1;
        }
        else
        {
          nonLayoutBorderLength += visibleChildCount - 1;
        }
      }

      if ((this.BorderEdges & BorderEdges.Top) != 0)
      {
        nonLayoutBorderLength++;
      }

      if ((this.BorderEdges & BorderEdges.Bottom) != 0)
      {
        nonLayoutBorderLength++;
      }

      if ((this.BorderEdges & BorderEdges.Left) != 0)
      {
        layoutBorderLength++;
      }

      if ((this.BorderEdges & BorderEdges.Right) != 0)
      {
        layoutBorderLength++;
      }

      return new Size(layoutBorderLength * this.BorderThickness + this.Padding.Horizontal, nonLayoutBorderLength * this.BorderThickness + this.Padding.Vertical);
    }

    protected override void OnLayoutReal(Control[] visibleChildren)
    {
      Size bordersAndPaddingSize = this.GetBordersAndPaddingSize(visibleChildren.Length);

      int layoutX = ((this.BorderEdges & BorderEdges.Left) == 0 ? 0 : this.BorderThickness) + this.Padding.Left;
      int layoutY = ((this.BorderEdges & BorderEdges.Top) == 0 ? 0 : this.BorderThickness) + this.Padding.Top;
      Size layoutSize = this.Size - bordersAndPaddingSize;
      // Gap left between adjacent children when inner borders are on.
      int borderIncrement = (this.BorderEdges & BorderEdges.Inner) == 0 ? 0 : this.BorderThickness;

      this.OnLayoutReal(visibleChildren, layoutX, layoutY, layoutSize.Width, layoutSize.Height, bordersAndPaddingSize, borderIncrement);

      base.OnLayoutReal(visibleChildren);
    }

    protected abstract void OnLayoutReal(Control[] visibleChildren, int layoutX, int layoutY, int layoutWidth, int layoutHeight, Size borderSize, int borderIncrement);
  }

  public class StandardControlPanel : StackLayoutPanel, IUpdateUserInterface
  {
    public StandardControlPanel()
    {
      this.BorderEdges = BorderEdges.Inner;
      this.Font = WindowsConstants.DefaultFont;
    }

    /// <summary>
    /// A false result retries every 200 ms via the timer below until the update succeeds.
    /// </summary>
    void IUpdateUserInterface.UpdateUserInterface()
    {
      if (!this.UpdateUserInterface())
      {
        WindowsNative.SetTimer(this.Handle, TimerID, 200u, IntPtr.Zero);
      }
    }

    protected virtual bool UpdateUserInterface()
    {
      this.UpdateVisibleControlsUserInterfaces();

      return true;
    }

    /// <summary>
    /// Fixed ID so WndProc can tell its retry timer from other WM_TIMER messages.
    /// </summary>
    private static readonly IntPtr TimerID = new IntPtr(92348532);

    protected override void WndProc(ref Message m)
    {
      if (m.Msg == 0x0113 && m.WParam == StandardControlPanel.TimerID)
      {
        // Stops retrying once hidden, detached from any form, or the update succeeds.
        if (!this.Visible || !this.GetAncestors().OfType2<Form>().Any2() || this.UpdateUserInterface())
        {
          WindowsNative.KillTimer(this.Handle, StandardControlPanel.TimerID);
        }
      }
      else
      {
        base.WndProc(ref m);
      }
    }
  }

  public class AnnotationControlPanel : StandardControlPanel
  {
    protected override Control[] CreateChildControls()
    {
      return new Control[]
      {
        new FeaturePanel(
          "SelectAnnotationMode",
          Tuple.Create<Command, object>(Command.SelectAnnotationMode, AnnotationMode.EmphasizeLast),
          Tuple.Create<Command, object>(Command.SelectAnnotationMode, AnnotationMode.EmphasizeAll),
          Tuple.Create<Command, object>(Command.SelectAnnotationMode, AnnotationMode.EmphasizeNone),
          Tuple.Create<Command, object>(Command.SelectAnnotationMode, AnnotationMode.EmphasizeNever)
        ),
        new FeaturePanel(
          "SelectAnnotationTool",
          Tuple.Create<Command, object>(Command.SelectAnnotationTool, AnnotationTool.Line),
          Tuple.Create<Command, object>(Command.SelectAnnotationTool, AnnotationTool.Rectangle),
          Tuple.Create<Command, object>(Command.SelectAnnotationTool, AnnotationTool.Ellipse),
          Tuple.Create<Command, object>(Command.SelectAnnotationTool, AnnotationTool.Eraser)
        ),
        new FeaturePanel(
          "SelectAnnotationStrokeThickness",
          Tuple.Create<Command, object>(Command.SelectAnnotationStrokeThickness, AnnotationStrokeThickness.Thin),
          Tuple.Create<Command, object>(Command.SelectAnnotationStrokeThickness, AnnotationStrokeThickness.Medium),
          Tuple.Create<Command, object>(Command.SelectAnnotationStrokeThickness, AnnotationStrokeThickness.Thick)
        ),
        new FeaturePanel(
          "ClearAnnotations",
          Tuple.Create<Command, object>(Command.ClearAnnotations, null)
        ),
      };
    }
  }
}
