namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Commands that the control panels' buttons send to the nearest ICommandHandler; the argument
  /// travels beside it.
  /// </summary>
  public enum Command
  {
    SelectAnnotationMode,
    SelectAnnotationTool,
    SelectAnnotationStrokeThickness,
    ClearAnnotations,
    SelectMonitor,
    ControlShareDesktop,
    ControlUnshareDesktop,
    ZoomToScale,
  }

  public enum AnnotationTool
  {
    Line,
    Rectangle,
    Ellipse,
    Eraser,
  }

  public enum AnnotationStrokeThickness
  {
    Thin,
    Medium,
    Thick,
  }

  /// <summary>
  /// Kind of window the control panels are laid out in, reported by the nearest ancestor that
  /// offers it as a service.
  /// </summary>
  public enum LayoutedControlContainerType
  {
    None,
    ToolStripDropDown,
    DockPanel,
    EmbeddedMdiForm,
  }

  public enum ToolboxOperation
  {
    Put,
    Delete,
  }

  public interface IApplicationActive
  {
    bool IsApplicationActive { get; }
  }

  /// <summary>
  /// Marks controls that are repainted when the application becomes active or inactive.
  /// </summary>
  public interface IInvalidateOnApplicationActiveChanged
  {
  }
}

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// A logon session of the local machine that the control panel host offers for selection.
  /// </summary>
  public class LogonSessionInfo
  {
    public int SessionID { get; set; }
    public string UserName { get; set; }
  }
}
