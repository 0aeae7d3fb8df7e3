/*
 * Holds the LDAP provider's configuration; XmlSerializer reads each property from the XML
 * attribute named in its attribute.
 */
namespace Evdevo.BrisaRa
{
  using System.Xml.Serialization;

  public class LdapMembershipSettings
  {
    [XmlAttribute("server")]
    public string Server { get; set; }

    [XmlAttribute("useSsl")]
    public bool UseSsl { get; set; }

    /// <summary>
    /// When empty, no credential is assigned to the shared search connection.
    /// </summary>
    [XmlAttribute("serviceUser")]
    public string ServiceUser { get; set; }

    [XmlAttribute("servicePassword")]
    public string ServicePassword { get; set; }

    [XmlAttribute("userRootDN")]
    public string UserRootDN { get; set; }

    /// <summary>
    /// Matched against the login name and also read back as the user's name.
    /// </summary>
    [XmlAttribute("userNameAttribute")]
    public string UserNameAttribute { get; set; }

    [XmlAttribute("userDisplayNameAttribute")]
    public string UserDisplayNameAttribute { get; set; }

    /// <summary>
    /// When set, roles are read from this attribute of the user entry, and the role settings below
    /// are not used.
    /// </summary>
    [XmlAttribute("userRoleNameAttribute")]
    public string UserRoleNameAttribute { get; set; }

    [XmlAttribute("userEmailAttribute")]
    public string UserEmailAttribute { get; set; }

    [XmlAttribute("userPasswordQuestionAttribute")]
    public string UserPasswordQuestionAttribute { get; set; }

    [XmlAttribute("userCommentAttribute")]
    public string UserCommentAttribute { get; set; }

    /// <summary>
    /// Written without outer parentheses; it is ANDed with the user name match.
    /// </summary>
    [XmlAttribute("userAdditionalFilter")]
    public string UserAdditionalFilter { get; set; }

    [XmlAttribute("roleRootDN")]
    public string RoleRootDN { get; set; }

    [XmlAttribute("roleNameAttribute")]
    public string RoleNameAttribute { get; set; }

    /// <summary>
    /// The attribute of role entries that is compared with the user's full DN.
    /// </summary>
    [XmlAttribute("roleUserDNAttribute")]
    public string RoleUserDNAttribute { get; set; }

    [XmlAttribute("roleAdditionalFilter")]
    public string RoleAdditionalFilter { get; set; }
  }
}
