/*
 * Builds the panel from which a user shares or stops sharing their desktop, choosing a monitor and
 * an input option first. ShareInfoPanel stacks a title, a two-row table holding a monitor picker
 * and a two-choice radio pair, and a row with share and unshare command buttons. It offers itself
 * as the ICommandHandler to its subtree, so button commands reach it and are forwarded to the
 * nearest ancestor handler. On the way, a share command gets its argument replaced by the radio
 * value and the picker's monitor index. The picker handles SelectMonitor commands from its popup
 * itself and stores the chosen index that the share command later reads.
 */
namespace Evdevo.BrisaRa
{
  using System;
  using System.Windows.Forms;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Linq;

  /// <summary>
  /// Child controls that look up an ICommandHandler through their ancestors find this panel first,
  /// because GetService returns it.
  /// </summary>
  public class ShareInfoPanel : StackLayoutPanel, ICommandHandler, IServiceProvider, IUpdateUserInterface
  {
    /// <summary>
    /// All five fields are assigned only in CreateChildControls and stay null until the children
    /// are created.
    /// </summary>
    LabelPanel titlePanel;
    ShareInfoPanel.ShareMonitorDropDown shareMonitorDropDown;
    ShareInfoPanel.RadioButtonPanel allowControlPanel;
    CommandButtonPanel shareButtonPanel;
    CommandButtonPanel unshareButtonPanel;

    public ShareInfoPanel()
    {
      BorderEdges = BorderEdges.Inner;
    }

    protected override Control[] CreateChildControls()
    {
      TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
      // The layout is fixed: a 150 px right-aligned label column, a 250 px column for the picker
      // and the radio pair, and two 30 px rows.
      tableLayoutPanel.ColumnStyles.Add(new ColumnStyle() { Width = 150, SizeType = SizeType.Absolute });
      tableLayoutPanel.ColumnStyles.Add(new ColumnStyle() { Width = 250, SizeType = SizeType.Absolute });
      tableLayoutPanel.RowStyles.Add(new RowStyle() { Height = 30, SizeType = SizeType.Absolute });
      tableLayoutPanel.RowStyles.Add(new RowStyle() { Height = 30, SizeType = SizeType.Absolute });
      tableLayoutPanel.Controls.Add(new Label() { Dock = DockStyle.Fill, Text = ClientResources.GetString("ShareMonitorLabelText"), TextAlign = ContentAlignment.MiddleRight }, 0, 0);
      tableLayoutPanel.Controls.Add(this.shareMonitorDropDown = new ShareInfoPanel.ShareMonitorDropDown(), 1, 0);
      tableLayoutPanel.Controls.Add(new Label() { Dock = DockStyle.Fill, Text = ClientResources.GetString("ShareAllowInputLabelText"), TextAlign = ContentAlignment.MiddleRight }, 0, 1);
      ShareInfoPanel.RadioButtonPanel radioButtonPanel;
      tableLayoutPanel.Controls.Add((Control) (radioButtonPanel = new ShareInfoPanel.RadioButtonPanel() { Dock = DockStyle.Fill }), 1, 1);
      this.allowControlPanel = radioButtonPanel;
      DistributedLayoutPanel distributedLayoutPanel = new DistributedLayoutPanel() { LayoutOrientation = Orientation.Horizontal, BorderEdges = BorderEdges.Inner };
      // Both buttons are kept in fields so UpdateUserInterface can set their text later.
      distributedLayoutPanel.Controls.AddRange((Control[]) new CommandButtonPanel[2]
      {
        this.shareButtonPanel = new CommandButtonPanel(Command.ControlShareDesktop),
        this.unshareButtonPanel = new CommandButtonPanel(Command.ControlUnshareDesktop)
      });
      StackLayoutPanel stackLayoutPanel = new StackLayoutPanel() { Padding = new Padding(10), LayoutOrientation = Orientation.Vertical };
      stackLayoutPanel.Controls.AddRange((Control[]) new Control[1]
      {
        (Control) tableLayoutPanel
      });
      // The base panel stacks these three children in order: title, padded table, button row. The
      // title starts without text; UpdateUserInterface sets it.
      return new Control[3]
      {
        (Control) (LabelPanel) (titlePanel = new LabelPanel() { Font = new Font(WindowsConstants.DefaultFontFamily, 13f, FontStyle.Bold), BackColor = Theme.InfoPanelTitleBackColor, ForeColor = Theme.InfoPanelTitleForeColor }),
        (Control) stackLayoutPanel,
        (Control) distributedLayoutPanel
      };
    }

    void IUpdateUserInterface.UpdateUserInterface()
    {
      // Reads the launch parameters from the service dictionary found on an ancestor and takes
      // their process type, which picks the resource strings below.
      ProcessType processType = this.DemandServiceFromAncestors<IDictionary<Type, object>>().Select<EndPointConfigurationMessage, ProcessType>((Func<EndPointConfigurationMessage, ProcessType>) (m => ((ClientLaunchParameters) m).ProcessType));
      // The key is built by text concatenation, so a process type rendered as P looks up
      // "InfoPanelSharePTitle"; each process type needs its own title and button strings.
      this.titlePanel.Text = ClientResources.GetString("InfoPanelShare" + (object) processType + "Title");
      this.shareButtonPanel.Text = ClientResources.GetString("CommandShareMyDesktop" + (object) processType);
      this.unshareButtonPanel.Text = ClientResources.GetString("CommandUnshareMyDesktop" + (object) processType);
      this.UpdateVisibleControlsUserInterfaces(false);
    }

    CommandState ICommandHandler.QueryCommandState(Command command, object commandArgument)
    {
      // Command state is not decided here; every query passes unchanged to the ancestor handler.
      return this.DemandServiceFromAncestors<ICommandHandler>().QueryCommandState(command, commandArgument);
    }

    void ICommandHandler.ProcessCommand(Command command, object commandArgument, Control sourceControl)
    {
      // Only the share command is rewritten, into a (bool, int) tuple of radio value and monitor
      // index, where -1 means no single monitor was picked. Other commands keep their argument,
      // and all of them are forwarded with this panel as the source control.
      if (command == Command.ControlShareDesktop)
        commandArgument = (object) Tuple.Create<bool, int>(this.allowControlPanel.Value, this.shareMonitorDropDown.SelectedMonitorIndex);
      this.DemandServiceFromAncestors<ICommandHandler>().ProcessCommand(command, commandArgument, (Control) this);
    }

    object IServiceProvider.GetService(Type serviceType)
    {
      // Answers for ICommandHandler only and returns null for every other service type.
      if (serviceType == typeof (ICommandHandler))
        return (object) this;
      return (object) null;
    }

    /// <summary>
    /// Two-choice radio pair whose Value reports whether the first button is checked.
    /// </summary>
    private class RadioButtonPanel : StackLayoutPanel
    {
      RadioButton everybodyButton;
      RadioButton nobodyButton;

      public bool Value
      {
        get
        {
          // Only the first button is read, so Value is false whenever the second is checked.
          return this.everybodyButton.Checked;
        }
        set
        {
          this.everybodyButton.Checked = value;
        }
      }

      public RadioButtonPanel()
      {
        this.LayoutOrientation = Orientation.Horizontal;
      }

      protected override Control[] CreateChildControls()
      {
        Control[] controlArray = new Control[2];
        int index1 = 0;
        ShareInfoPanel.RadioButtonPanel.CorrectMeasureRadioButton radioButton1 = new ShareInfoPanel.RadioButtonPanel.CorrectMeasureRadioButton();
        radioButton1.Text = ClientResources.GetString("ShareEverybodyText");
        ShareInfoPanel.RadioButtonPanel.CorrectMeasureRadioButton radioButton2;
        controlArray[index1] = (Control) (radioButton2 = radioButton1);
        this.everybodyButton = radioButton2;
        int index2 = 1;
        ShareInfoPanel.RadioButtonPanel.CorrectMeasureRadioButton radioButton3 = new ShareInfoPanel.RadioButtonPanel.CorrectMeasureRadioButton();
        radioButton3.Text = ClientResources.GetString("ShareNobodyText");
        // The second button starts checked, so Value is false until the user picks the first.
        radioButton3.Checked = true;
        ShareInfoPanel.RadioButtonPanel.CorrectMeasureRadioButton radioButton4;
        controlArray[index2] = (Control) (radioButton4 = radioButton3);
        this.nobodyButton = radioButton4;
        return controlArray;
      }

      private class CorrectMeasureRadioButton : RadioButton
      {
        /// <summary>
        /// Adds 15 px of width to the measured size, so a base measure of 80×17 becomes 95×17 and
        /// the layout leaves room for the full label.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
          return base.GetPreferredSize(proposedSize) + new Size(15, 0);
        }
      }
    }

    /// <summary>
    /// Monitor picker made of a text label and a drop-down glyph. Clicking either opens a popup
    /// with a monitor button panel, and the picker handles that panel's commands, storing the
    /// chosen index and updating its label.
    /// </summary>
    private class ShareMonitorDropDown : StackLayoutPanel, ICommandHandler, IServiceProvider, IUpdateUserInterface, IParentControl
    {
      LabelPanel label;
      ShareInfoPanel.ShareMonitorDropDown.ShareToolStripDropDown dropDown;

      /// <summary>
      /// -1, the starting value, stands for no single monitor; any other value is a zero-based
      /// monitor index.
      /// </summary>
      public int SelectedMonitorIndex { get; set; }

      public ShareMonitorDropDown()
      {
        this.BorderEdges = BorderEdges.AllOuter;
        this.LayoutOrientation = Orientation.Horizontal;
        this.SelectedMonitorIndex = -1;
      }

      protected override Control[] CreateChildControls()
      {
        Control[] controlArray = new Control[2];
        controlArray[0] = (Control) (this.label = new LabelPanel() { Padding = new Padding(2) });
        controlArray[1] = (Control) new LabelPanel() { ClampPreferredSize = true, Image = WindowsClientExtensions.ExtractEmbeddedResourceToImage(typeof (Command), "DropDownGlyph.png") };
        return controlArray;
      }

      /// <summary>
      /// Hooks clicks only after the children exist, so both the label and the glyph open the
      /// popup.
      /// </summary>
      protected override void OnChildControlsCreated()
      {
        foreach (Control control in this.Controls.OfType<Control>())
          control.Click += new EventHandler(this.OnChildClick);
      }

      /// <summary>
      /// Yields the regular children and then the popup once it has been created, so walks over the
      /// control tree also reach the panel the popup hosts.
      /// </summary>
      IEnumerable<Control> IParentControl.GetChildControls()
      {
        foreach (Control control in this.Controls.OfType<Control>())
          yield return control;
        if (this.dropDown != null)
          yield return (Control) this.dropDown;
      }

      private void OnChildClick(object sender, EventArgs e)
      {
        // The popup and its hosted monitor panel are created on the first click and reused on
        // every later one.
        if (this.dropDown == null)
        {
          this.dropDown = new ShareInfoPanel.ShareMonitorDropDown.ShareToolStripDropDown(this) { Padding = new Padding(1), Margin = new Padding(0) };
          ToolStripControlHost toolStripControlHost = new ToolStripControlHost((Control) new MonitorButtonPanel(Command.SelectMonitor)) { Padding = new Padding(0), Margin = new Padding(0) };
          this.dropDown.Items.Add((ToolStripItem) toolStripControlHost);
        }
        ((MonitorButtonPanel) ((ToolStripControlHost) this.dropDown.Items[0]).Control).SetDesktopMonitors(this.DemandServiceFromAncestors<IControlPanelHost>().GetLocalMonitorVirtualBounds());
        // Uses the picker's width as the proposed width with no height limit, then shows the popup
        // just below the picker's bottom edge.
        this.dropDown.Size = this.dropDown.GetPreferredSize(new Size(this.Width, 0));
        this.dropDown.Show((Control) this, new Point(0, this.Height));
        this.dropDown.UpdateVisibleControlsUserInterfaces(true);
      }

      CommandState ICommandHandler.QueryCommandState(Command command, object commandArgument)
      {
        // Compares boxed values: with index 1 stored, an argument of 1 gives Selected and 0 gives
        // Available. An argument that is not an int never matches, so it gives Available.
        if (!object.Equals(commandArgument, (object) this.SelectedMonitorIndex))
          return CommandState.Available;
        return CommandState.Selected;
      }

      void ICommandHandler.ProcessCommand(Command command, object commandArgument, Control sourceControl)
      {
        // The argument is unboxed as int, so any other type throws here before the label is
        // updated or the popup is hidden.
        this.SelectedMonitorIndex = (int) commandArgument;
        ((IUpdateUserInterface) this).UpdateUserInterface();
        this.dropDown.Hide();
      }

      /// <summary>
      /// The drop-down is not in Controls, so it goes with the picker that made it; left to its
      /// finalizer, it lays out the hosted panel with fonts that are already gone.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
        // Only the popup is disposed here; the children in Controls are left to the base class.
        if (disposing && this.dropDown != null)
          this.dropDown.Dispose();
        base.Dispose(disposing);
      }

      object IServiceProvider.GetService(Type serviceType)
      {
        if (serviceType == typeof (ICommandHandler))
          return (object) this;
        return (object) null;
      }

      void IUpdateUserInterface.UpdateUserInterface()
      {
        // -1 shows the all-monitors text; any other index is shown one-based, so index 0 is
        // formatted with 1.
        this.label.Text = this.SelectedMonitorIndex == -1 ? ClientResources.GetString("ShareAllMonitorsText") : ClientResources.TryFormatString("ShareMonitorTextFormat", (object) (this.SelectedMonitorIndex + 1));
      }

      /// <summary>
      /// Popup that reports the picker as its parent, linking the top-level popup back to the
      /// picker in the control tree.
      /// </summary>
      private class ShareToolStripDropDown : ToolStripDropDown, IChildControl
      {
        Control parent;

        public ShareToolStripDropDown(Control parent)
        {
          this.parent = parent;
        }

        protected override void OnItemAdded(ToolStripItemEventArgs e)
        {
          base.OnItemAdded(e);
          // Rebuilds the list of displayed items after every addition, so the hosted monitor panel
          // is laid out and drawn on the first show.
          this.SetDisplayedItems();
        }

        Control IChildControl.GetParentControl()
        {
          return this.parent;
        }
      }
    }
  }
}
