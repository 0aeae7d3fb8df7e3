/*
 * Collection of Role keyed by name, ignoring case, with XML root element Roles.
 */
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
  [XmlRoot("Roles")]
  public class RoleCollection : NamedItemKeyedCollection<Role> { }
}
