/*
 * Serializable named user record with password, question, comment and display name strings, plus
 * role name lists for Roles and EditingRoles.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa {
  [Serializable]
  public class GridUser : GridNamedItem {
    public string Password { get; set; }

    public List<String> Roles { get; set; }

    public List<String> EditingRoles { get; set; }

    public string PasswordQuestion { get; set; }

    public string Comment { get; set; }

    public string UserDisplayName { get; set; }
  }
}
