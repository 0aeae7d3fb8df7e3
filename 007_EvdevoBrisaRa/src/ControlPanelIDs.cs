/*
 * Integer control panel identifiers, all distinct and even, stepping by four up to 24, by two up
 * to 32, then to 36.
 */
namespace Evdevo.BrisaRa
{
  public static class ControlPanelIDs
  {
    public const int Share = 4;
    public const int View = 8;
    public const int Miscellaneous = 12;
    public const int Toolbox = 16;
    public const int FileTransfer = 20;
    public const int ScreenCapture = 24;
    public const int Sound = 26;
    public const int Participants = 28;
    public const int Annotation = 30;
    public const int Messages = 32;
    public const int Status = 36;
  }
}
