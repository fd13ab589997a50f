// Stand-in for FlexLib's Flex.Smoothlake.Vita namespace: the programs import it but call nothing in it.
namespace Flex.Smoothlake.Vita
{
    internal static class VitaNamespace { }
}
