using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Overlay that keeps every drawn annotation in order and repaints incrementally, redrawing
  /// everything only after something was removed.
  /// </summary>
  public class AnnotationCanvas : FullScreenTopLayerWindow
  {
    /// <summary>
    /// One drawn shape; an erase request matches on all four fields, so they form its identity.
    /// </summary>
    private struct AnnotationOperation
    {
      public AnnotationShape Shape;
      public Point[] Points;
      public int StrokeThickness;
      public Color Color;
    }

    public AnnotationCanvas()
    {
      // Values from the protocol are applied unchanged; erase compares points exactly, so points
      // must not be rescaled here.
      this.Opacity = 150;

      this.existingAnnotationOperations = new List<AnnotationOperation>();
    }

    private List<AnnotationOperation> existingAnnotationOperations;
    private int startPaintIndex;

    /// <summary>
    /// Applies a clear, an erase or an add, then arms a one-shot timer so bursts of operations
    /// share a single repaint.
    /// </summary>
    public void ProcessOperation(AnnotationOperationType operationType, AnnotationShape shape, Point[] points, int strokeThickness, Color color)
    {
      var annotationOperation =
        new AnnotationOperation {Shape = shape, Points = points, StrokeThickness = strokeThickness, Color = color};

      // Taken before the change so a shrink can be detected; clearing or erasing on an empty list
      // leaves the count equal and forces nothing.
      int existingItemCount = this.existingAnnotationOperations.Count;

      if (operationType == AnnotationOperationType.Clear)
      {
        this.existingAnnotationOperations.Clear();
      }
      else if (operationType == AnnotationOperationType.Remove)
      {
        // Walks backward so RemoveAt does not shift entries not yet visited; every matching entry
        // is removed, not just the last.
        for (int operationIndex = this.existingAnnotationOperations.Count - 1; operationIndex >= 0; operationIndex--)
        {
          if (
            this.existingAnnotationOperations[operationIndex].Shape == annotationOperation.Shape
            && this.existingAnnotationOperations[operationIndex].Points.ListEquals(annotationOperation.Points)
            && this.existingAnnotationOperations[operationIndex].StrokeThickness == annotationOperation.StrokeThickness
            && this.existingAnnotationOperations[operationIndex].Color.ToArgb() == annotationOperation.Color.ToArgb()
          )
          {
            this.existingAnnotationOperations.RemoveAt(operationIndex);
          }
        }
      }
      else
      {
        this.existingAnnotationOperations.Add(annotationOperation);
      }

      if (existingItemCount > this.existingAnnotationOperations.Count)
      {
        // Removed shapes are already on the surface, so -1 tells Paint to clear and redraw all
        // from index 0.
        this.startPaintIndex = -1;
      }

      // A timer already pending will pick up this change too, so a second one is not started.
      if (this.timerID == IntPtr.Zero)
      {
        this.timerID = WindowsNative.SetTimer(this.Handle, IntPtr.Zero, 50, IntPtr.Zero);
      }
    }

    private IntPtr timerID;

    protected override void WndProc(ref Message m)
    {
      // WM_TIMER; the timer is killed on first tick, making it one-shot, and cleared so the next
      // operation can arm it again.
      if (m.Msg == 0x0113)
      {
        WindowsNative.KillTimer(this.Handle, this.timerID);
        this.timerID = IntPtr.Zero;
        Refresh();
      }
      else
      {
        base.WndProc(ref m);
      }
    }

    protected override void Paint(Graphics graphics, bool isBlank, Point nativeOffset, Rectangle[] screensBounds)
    {
      // A blank surface or a prior removal needs a full redraw; otherwise only entries added since
      // the last paint are drawn on top.
      if (isBlank || this.startPaintIndex == -1)
      {
        graphics.Clear(this.TransparentColor);
        this.startPaintIndex = 0;
      }

      for (int operationIndex = this.startPaintIndex; operationIndex < this.existingAnnotationOperations.Count; operationIndex++)
      {
        PointF point1 = (PointF)this.existingAnnotationOperations[operationIndex].Points.FirstOrDefault2(null, default(Point));
        // A single-point operation uses its point as both ends.
        PointF point2 = this.existingAnnotationOperations[operationIndex].Points.Length > 1 ? this.existingAnnotationOperations[operationIndex].Points[1] : point1;

        if (point2 == point1)
        {
          // Equal ends give a zero-sized shape; the tiny offset keeps it non-empty so a click
          // still draws a dot with the round caps.
          point2 = point2 + new SizeF(.001f, .001f);
        }

        RectangleF rectangle = new RectangleF(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), Math.Abs(point2.X - point1.X), Math.Abs(point2.Y - point1.Y));

        using (Pen pen = new Pen(this.existingAnnotationOperations[operationIndex].Color, this.existingAnnotationOperations[operationIndex].StrokeThickness) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
          switch (this.existingAnnotationOperations[operationIndex].Shape)
          {
            case AnnotationShape.Line:
              {
                graphics.DrawLine(pen, point1, point2);

                break;
              }
            case AnnotationShape.Rectangle:
              {
                graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

                break;
              }
            case AnnotationShape.Ellipse:
              {
                graphics.DrawEllipse(pen, rectangle);

                break;
              }
          }
        }
      }

      // Records how far drawing got, so the next paint starts after the last drawn entry.
      this.startPaintIndex = this.existingAnnotationOperations.Count;
    }
  }
}
