// Stands in for Flex.Util's namespaces that the programs import but use nothing from.
namespace Flex.Util.Serializer { internal static class SerializerNamespace { } }
namespace Flex.Util.Serializer.Attributes { internal static class AttributesNamespace { } }
namespace Util.SimpleXml { internal static class SimpleXmlNamespace { } }
