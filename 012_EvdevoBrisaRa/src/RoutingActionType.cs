/*
 * What a routing rule does, with the names used in its XML form.
 */
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
  public enum RoutingActionType
  {
    [XmlEnum("none")]
    None,
    [XmlEnum("issueRedirect")]
    IssueHttpRedirect,
    [XmlEnum("forwardPayload")]
    ForwardPayload,
    [XmlEnum("httpCallback")]
    HttpCallback,
  }
}
