/*
 * Shows a horizontal row of zoom buttons: '-', the standard scales plus the current scale when it
 * is not standard, and '+', each sending Command.ZoomToScale with its scale as the argument. The
 * panel offers itself as the ICommandHandler service, sets each button's state from the host's
 * current zoom, turns '-' and '+' into the neighbouring standard scale, and forwards the command
 * to an ICommandHandler found among its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  internal class ZoomPanel : StackLayoutPanel, ICommandHandler, IServiceProvider
  {
    private float zoomScale;

    public ZoomPanel()
    {
      this.LayoutOrientation = Orientation.Horizontal;
      this.BorderEdges = BorderEdges.Inner;
      this.ClampPreferredSize = true;
    }

    public void SetZoomScale(float zoomScale)
    {
      // An unchanged scale returns early so the buttons are not rebuilt.
      if ((double) this.zoomScale == (double) zoomScale)
        return;
      this.zoomScale = zoomScale;
      this.RecreateChildControls();
      this.UpdateVisibleControlsUserInterfaces(true);
    }

    protected override Control[] CreateChildControls()
    {
      return this.GetSortedZoomScales().Select<float, Control>((System.Func<float, Control>) (zs => this.CreateControlFromZoomScale(zs))).ToArray<Control>();
    }

    private Control CreateControlFromZoomScale(float zoomScale)
    {
      return (Control) new CommandButtonPanel(Command.ZoomToScale, (object) zoomScale){ Text = this.GetText(zoomScale) };
    }

    private List<float> GetSortedZoomScales()
    {
      // float.MinValue and float.MaxValue are sentinels that sort to the two ends and become the
      // '-' and '+' buttons.
      List<float> floatList = new List<float>() { float.MinValue, float.MaxValue };
      floatList.AddRange((IEnumerable<float>) Theme.StandardZoomScales);
      // Zero adds no extra button, and a scale already in the list is not added twice.
      if ((double) this.zoomScale != 0.0 && !floatList.Contains(this.zoomScale))
        floatList.Add(this.zoomScale);
      floatList.Sort();
      return floatList;
    }

    private string GetText(float zoomScale)
    {
      if ((double) zoomScale == (double) float.MinValue)
        return "-";
      if ((double) zoomScale == (double) float.MaxValue)
        return "+";
      // Formats as a percentage with up to two decimals, e.g. 1.5 gives "150%".
      return string.Format("{0:0.##%}", (object) zoomScale);
    }

    CommandState ICommandHandler.QueryCommandState(Command command, object commandArgument)
    {
      float num1 = (float) commandArgument;
      float zoomScale = this.DemandServiceFromAncestors<IControlPanelHost>().GetZoomScale();
      // BinarySearch requires StandardZoomScales sorted ascending; a negative result is
      // complemented to the insertion index, so 0 means the zoom is at or below the smallest
      // standard scale.
      int num2 = Array.BinarySearch<float>(Theme.StandardZoomScales, zoomScale);
      if (num2 < 0)
        num2 = ~num2;
      if ((double) num1 == (double) zoomScale)
        return CommandState.Selected;
      // Zoom-out is disabled at or below the smallest standard scale, zoom-in at or above the
      // largest.
      if ((double) num1 == (double) float.MinValue)
        return num2 == 0 ? CommandState.None : CommandState.Available;
      if ((double) num1 == (double) float.MaxValue)
        return (double) zoomScale >= (double) Theme.StandardZoomScales[Theme.StandardZoomScales.Length - 1] ? CommandState.None : CommandState.Available;
      // The Selected check runs first, so the current scale's button stays Selected in any layout,
      // while other scale buttons are hidden outside an embedded MDI form.
      if (this.GetAncestorsLayoutType() != LayoutedControlContainerType.EmbeddedMdiForm)
        return CommandState.Invisible;
      return CommandState.Available;
    }

    void ICommandHandler.ProcessCommand(Command command, object commandArgument, Control sourceControl)
    {
      float zoomScale = (float) commandArgument;
      if ((double) zoomScale == (double) float.MinValue || (double) zoomScale == (double) float.MaxValue)
      {
        float num1 = this.DemandServiceFromAncestors<IControlPanelHost>().GetZoomScale();
        int num2 = Array.BinarySearch<float>(Theme.StandardZoomScales, num1);
        // Example with standard scales {0.5, 1, 2}: current 1 is found at index 1, so '-' gives
        // 0.5 and '+' gives 2; current 1.5 is not found, its insertion index is 2, so '-' gives 1
        // and '+' gives 2.
        if (num2 < 0)
          num2 = ~num2 + ((double) (float) commandArgument == (double) float.MinValue ? -1 : 0);
        else
          num2 += (double) (float) commandArgument == (double) float.MinValue ? -1 : 1;
        zoomScale = Theme.StandardZoomScales[num2];
      }
      this.DemandServiceFromAncestors<ICommandHandler>().ProcessCommand(command, (object) zoomScale, (Control) this);
    }

    /// <summary>
    /// Answers only ICommandHandler, with this panel; every other service type gets null.
    /// </summary>
    object IServiceProvider.GetService(Type serviceType)
    {
      if (serviceType == typeof (ICommandHandler))
        return (object) this;
      return (object) null;
    }
  }
}
