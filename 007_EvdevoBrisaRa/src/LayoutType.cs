/*
 * The two layout modes a control can report through ILayoutTypeControl.
 */
namespace Evdevo.BrisaRa
{
  public enum LayoutType
  {
    Normal = 0,

    Compact = 1,
  }
}
