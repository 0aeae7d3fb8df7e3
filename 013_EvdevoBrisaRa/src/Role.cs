/*
 * Named role holding an array of permission entries, keyed by Name in a RoleCollection.
 */
namespace Evdevo.BrisaRa {
  public class Role : INamedItem {
    public string Name { get; set; }

    public PermissionEntry[] PermissionEntries { get; set; }
  }
}
