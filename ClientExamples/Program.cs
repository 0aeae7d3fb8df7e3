using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Evdevo.BrisaRa.Examples
{
  /// <summary>
  /// Opens the client's control panels in a host window that answers their commands, then the
  /// consent and message dialogs and the annotation layer. With a folder argument it goes through
  /// everything by itself, saves a screenshot of each window there and exits; without one the
  /// windows stay open for use.
  /// </summary>
  static class Program
  {
    static string screenshotDirectoryPath;

    [STAThread]
    static int Main(string[] args)
    {
      screenshotDirectoryPath = args.Length > 0 ? args[0] : null;
      Application.EnableVisualStyles();

      var host = new HostForm();
      host.Show();
      host.UpdateVisibleControlsUserInterfaces(true);
      host.FitToPanels();
      Application.DoEvents();

      if (screenshotDirectoryPath == null)
      {
        Application.Run(host);
        return 0;
      }

      Directory.CreateDirectory(screenshotDirectoryPath);
      Save(host, "panels.png");
      Console.WriteLine("Status panel: " + string.Join(" / ", host.StatusPanel.GetAllControls(true).OfType<LabelPanel>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t))));

      // The share panel: open the monitor picker, choose the first monitor, share.
      LabelPanel monitorLabel = host.SharePanel.GetAllControls(true).OfType<LabelPanel>().First(l => l.Text == ClientResources.GetString("ShareAllMonitorsText"));
      typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(monitorLabel, new object[] { EventArgs.Empty });
      Application.DoEvents();
      CommandButtonPanel[] monitorButtons = host.SharePanel.GetAllControls(true).OfType<CommandButtonPanel>().Where(b => b.Command == Command.SelectMonitor).ToArray();
      Console.WriteLine("Monitor picker buttons: " + string.Join(", ", monitorButtons.Select(b => b.Text)));
      monitorButtons.First(b => (int)b.CommandArgument == 0).PerformCommand();
      Console.WriteLine("Monitor label now: " + monitorLabel.Text);
      Find(host.SharePanel, Command.ControlShareDesktop, null).PerformCommand();

      // The zoom panel: one step up from the current scale.
      Find(host.ZoomPanel, Command.ZoomToScale, float.MaxValue).PerformCommand();
      Console.WriteLine("Zoom buttons: " + string.Join(" ", host.ZoomPanel.GetAllControls(false).OfType<CommandButtonPanel>().Where(b => b.Visible).Select(b => b.Text + (b.CommandState == CommandState.Selected ? "*" : ""))));

      // The annotation panel: pick the rectangle tool.
      Find(host.AnnotationPanel, Command.SelectAnnotationTool, AnnotationTool.Rectangle).PerformCommand();

      // The status panel follows what it is given.
      host.Services[typeof(EndPointStatus)] = EndPointStatus.SleepingForRetry;
      host.Services[typeof(DateTime)] = DateTime.Now.AddSeconds(10);
      host.UpdateVisibleControlsUserInterfaces(true);
      Console.WriteLine("Status panel: " + string.Join(" / ", host.StatusPanel.GetAllControls(true).OfType<LabelPanel>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t))));
      host.FitToPanels();
      Save(host, "panels-after.png");

      // The consent dialog, answered once each way.
      foreach (bool allow in new[] { true, false })
      {
        using (var consentForm = new ConsentForm("Alex (support)"))
        {
          consentForm.Shown += delegate
          {
            Application.DoEvents();
            Save(consentForm, "consent.png");
            ((Button)(allow ? consentForm.AcceptButton : consentForm.CancelButton)).PerformClick();
          };
          Console.WriteLine("Consent answered " + (consentForm.ShowDialog(host) == DialogResult.OK ? "allow" : "deny"));
        }
      }

      using (var messageBoxForm = new MessageBoxForm(null, "Session", "The session has ended. Reconnect?", new[] { "Reconnect", "Close" }))
      {
        messageBoxForm.Shown += delegate
        {
          Application.DoEvents();
          Save(messageBoxForm, "messagebox.png");
          messageBoxForm.AllButtons().Last().PerformClick();
        };
        messageBoxForm.ShowDialog(host);
        Console.WriteLine("Message box button " + messageBoxForm.ClickedButtonIndex);
      }

      // The annotation layer: three shapes drawn, the rectangle erased.
      using (var canvas = new AnnotationCanvas())
      {
        canvas.Show();
        Point[] rectangle = { new Point(300, 80), new Point(500, 200) };
        canvas.ProcessOperation(AnnotationOperationType.Add, AnnotationShape.Line, new[] { new Point(40, 40), new Point(260, 160) }, 6, Color.Red);
        canvas.ProcessOperation(AnnotationOperationType.Add, AnnotationShape.Rectangle, rectangle, 4, Color.Blue);
        canvas.ProcessOperation(AnnotationOperationType.Add, AnnotationShape.Ellipse, new[] { new Point(80, 220), new Point(280, 320) }, 3, Color.Green);
        Pump(300);
        canvas.Surface.Save(Path.Combine(screenshotDirectoryPath, "annotations.png"), ImageFormat.Png);
        Console.WriteLine("Blue pixels with the rectangle: " + Count((Bitmap)canvas.Surface, Color.Blue));
        canvas.ProcessOperation(AnnotationOperationType.Remove, AnnotationShape.Rectangle, rectangle, 4, Color.Blue);
        Pump(300);
        canvas.Surface.Save(Path.Combine(screenshotDirectoryPath, "annotations-erased.png"), ImageFormat.Png);
        Console.WriteLine("Blue pixels after erasing it: " + Count((Bitmap)canvas.Surface, Color.Blue) + ", red pixels kept: " + Count((Bitmap)canvas.Surface, Color.Red));
      }

      host.Close();
      host.Dispose();
      return 0;
    }

    static IEnumerable<Button> AllButtons(this Form form)
    {
      return form.GetAllControls().OfType<Button>();
    }

    static CommandButtonPanel Find(Control parent, Command command, object argument)
    {
      return parent.GetAllControls(true).OfType<CommandButtonPanel>().First(b => b.Command == command && Equals(b.CommandArgument, argument));
    }

    static void Pump(int milliseconds)
    {
      for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end;)
      {
        Application.DoEvents();
        System.Threading.Thread.Sleep(10);
      }
    }

    static int Count(Bitmap bitmap, Color color)
    {
      int count = 0;
      for (int y = 0; y < bitmap.Height; y += 2)
        for (int x = 0; x < bitmap.Width; x += 2)
          if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
            count++;
      return count;
    }

    static void Save(Control control, string fileName)
    {
      // Taken from the screen, as the window shows, children and all.
      Pump(300);
      Rectangle bounds = control.RectangleToScreen(control.ClientRectangle);
      using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
      {
        using (Graphics graphics = Graphics.FromImage(bitmap))
          graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        bitmap.Save(Path.Combine(screenshotDirectoryPath, fileName), ImageFormat.Png);
      }
    }
  }

  /// <summary>
  /// Hosts the panels and plays the part of the client: it answers their commands, knows the
  /// monitors and the zoom, and offers the session's settings and status as services.
  /// </summary>
  class HostForm : BaseForm, IServiceProvider, ICommandHandler, IControlPanelHost
  {
    public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
    public readonly ShareInfoPanel SharePanel = new ShareInfoPanel();
    public readonly StatusInfoPanel StatusPanel = new StatusInfoPanel();
    internal readonly ZoomPanel ZoomPanel = new ZoomPanel();
    public readonly AnnotationControlPanel AnnotationPanel = new AnnotationControlPanel();
    float zoomScale = 1f;
    readonly Dictionary<Command, object> selections = new Dictionary<Command, object>
    {
      { Command.SelectAnnotationMode, AnnotationMode.EmphasizeLast },
      { Command.SelectAnnotationTool, AnnotationTool.Line },
      { Command.SelectAnnotationStrokeThickness, AnnotationStrokeThickness.Medium },
    };
    bool isSharing;

    public HostForm()
    {
      this.Text = "Client control panels";
      this.ClientSize = new Size(460, 760);
      this.Services[typeof(EndPointConfigurationMessage)] = new ClientLaunchParameters { ProcessType = ProcessType.Host };
      this.Services[typeof(EndPointStatus)] = EndPointStatus.Connected;

      var stack = new StackLayoutPanel { Dock = DockStyle.Fill, BorderEdges = BorderEdges.Inner, BorderColor = Theme.InfoPanelBorderColor, BackColor = Theme.InfoPanelBackColor };
      stack.Controls.AddRange(new Control[] { this.SharePanel, this.StatusPanel, this.ZoomPanel, this.AnnotationPanel });
      this.Controls.Add(stack);
      this.ZoomPanel.SetZoomScale(this.zoomScale);
    }

    /// <summary>
    /// Makes the window as tall as the panels want to be at its width.
    /// </summary>
    public void FitToPanels()
    {
      this.ClientSize = new Size(this.ClientSize.Width, this.Controls[0].GetPreferredSize(new Size(this.ClientSize.Width, 0)).Height);
    }

    object IServiceProvider.GetService(Type serviceType)
    {
      if (serviceType == typeof(ICommandHandler) || serviceType == typeof(IControlPanelHost) || serviceType == typeof(IApplicationActive))
        return this;
      if (serviceType == typeof(IDictionary<Type, object>))
        return this.Services;
      if (serviceType == typeof(LayoutedControlContainerType))
        return LayoutedControlContainerType.EmbeddedMdiForm;
      return null;
    }

    public CommandState QueryCommandState(Command command, object commandArgument)
    {
      switch (command)
      {
        case Command.ControlShareDesktop:
          return this.isSharing ? CommandState.None : CommandState.Available;
        case Command.ControlUnshareDesktop:
          return this.isSharing ? CommandState.Available : CommandState.None;
        case Command.SelectAnnotationMode:
        case Command.SelectAnnotationTool:
        case Command.SelectAnnotationStrokeThickness:
          return Equals(this.selections[command], commandArgument) ? CommandState.Selected : CommandState.Available;
        default:
          return CommandState.Available;
      }
    }

    public void ProcessCommand(Command command, object commandArgument, Control sourceControl)
    {
      Console.WriteLine("Command " + command + " " + commandArgument + " from " + sourceControl.GetType().Name);
      switch (command)
      {
        case Command.ZoomToScale:
          this.zoomScale = (float)commandArgument;
          this.ZoomPanel.SetZoomScale(this.zoomScale);
          break;
        case Command.ControlShareDesktop:
          this.isSharing = true;
          break;
        case Command.ControlUnshareDesktop:
          this.isSharing = false;
          break;
        case Command.SelectAnnotationMode:
        case Command.SelectAnnotationTool:
        case Command.SelectAnnotationStrokeThickness:
          this.selections[command] = commandArgument;
          break;
      }
    }

    public LogonSessionInfo[] GetSelectableLogonSessions() { return new LogonSessionInfo[0]; }
    public Rectangle[] GetLocalMonitorVirtualBounds() { return Screen.AllScreens.Select(s => s.Bounds).ToArray(); }
    public Rectangle[] GetRemoteMonitorVirtualBounds() { return this.GetLocalMonitorVirtualBounds(); }
    public bool IsConnectionSendingSound(Guid connectionID) { return false; }
    public float GetZoomScale() { return this.zoomScale; }
    public Tuple<Image, string> GetControlPanelIconTitle(int controlPanelID) { return null; }
    public Control GetControlPanelControl(int controlPanelID, bool createIfNotCreated) { return null; }
  }
}
