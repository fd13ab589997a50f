// Stands in for Flex.UiWpfFramework's namespaces that the programs import but use nothing from.
namespace Flex.UiWpfFramework.Utility { internal static class UtilityNamespace { } }
namespace Flex.UiWpfFramework.Helpers { internal static class HelpersNamespace { } }
namespace Flex.UiWpfFramework.Controls.Panadapter { internal static class PanadapterNamespace { } }
namespace Flex.UiWpfFramework.Controls.Xvtr { internal static class XvtrNamespace { } }
namespace Flex.UiWpfFramework.Xmp { internal static class XmpNamespace { } }
namespace Flex.UiWpfFramework.Mvvm.Views { internal static class ViewsNamespace { } }
namespace Flex.UiWpfFramework.Serializer { internal static class SerializerNamespace { } }
namespace Flex.UiWpfFramework.Interfaces { internal static class InterfacesNamespace { } }
namespace Flex.UiWpfFramework.Debug { internal static class DebugNamespace { } }
namespace Flex.UiWpfFramework.Converter { internal static class ConverterNamespace { } }
