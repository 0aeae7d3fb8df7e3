/*
 * Three ownership filter choices; OwnedAndUnowned is first, so it is the default value.
 */
namespace Evdevo.BrisaRa {
  public enum OwnershipFilter {
    OwnedAndUnowned,
    OnlyOwned,
    OnlyUnowned
  }
}
