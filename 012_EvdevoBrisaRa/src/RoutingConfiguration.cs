using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Bound to the "brisara.routing" section. A missing section gives an empty
    /// configuration, and no connection is then routed.
    /// </summary>
    public class RoutingConfiguration
    {
        [XmlArrayItem("listenUri")]
        [XmlArray("listenUris")]
        public string[] ListenUris { get; set; }

        [XmlArray("rules")]
        [XmlArrayItem("rule")]
        public RoutingRule[] Rules { get; set; }
    }

    /// <summary>
    /// All expressions are regular expressions over parts of the parsed URI. ActionData may contain
    /// $-tokens.
    /// </summary>
    public class RoutingRule
    {
        [XmlAttribute("schemeExpression")]
        public string SchemeExpression { get; set; }
        [XmlAttribute("hostExpression")]
        public string HostExpression { get; set; }
        [XmlAttribute("portExpression")]
        public string PortExpression { get; set; }
        [XmlAttribute("pathExpression")]
        public string PathExpression { get; set; }
        [XmlAttribute("queryExpression")]
        public string QueryExpression { get; set; }
        [XmlAttribute("actionType")]
        public RoutingActionType ActionType { get; set; }
        [XmlAttribute("actionData")]
        public string ActionData { get; set; }
    }
}
