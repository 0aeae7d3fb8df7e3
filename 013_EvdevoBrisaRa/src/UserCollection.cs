/*
 * Collection of User keyed by name, ignoring case, with XML root element Users.
 */
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
  [XmlRoot("Users")]
  public class UserCollection : NamedItemKeyedCollection<User> { }
}
