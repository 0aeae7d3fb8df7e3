using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
    public class XmlSerializerSectionHandler<T> : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlAttributeOverrides xmlAttributeOverrides = new XmlAttributeOverrides();
            // Renames the root element to the section's own element name, so any section name
            // deserializes into T.
            xmlAttributeOverrides.Add(typeof(T), new XmlAttributes { XmlRoot = new XmlRootAttribute(section.Name) });

            XmlNodeReader xmlReader = new XmlNodeReader(section);

            return new XmlSerializer(typeof(T), xmlAttributeOverrides).Deserialize(xmlReader);
        }
    }

    public class RoutingConfigurationHandler : XmlSerializerSectionHandler<RoutingConfiguration>
    {
    }
}
