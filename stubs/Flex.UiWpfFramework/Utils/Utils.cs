// Stands in for Flex.UiWpfFramework's Utils: Windows message numbers that windows handle in their WndProc.
namespace Flex.UiWpfFramework.Utils
{
    public static class Utils
    {
        public const int WM_QUERYENDSESSION = 0x0011;
        public const int WM_ENDSESSION = 0x0016;
    }
}
