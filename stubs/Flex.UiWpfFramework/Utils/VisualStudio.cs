// Stands in for Flex.UiWpfFramework's VisualStudio helper: tells whether the code runs inside a XAML designer.
using System.ComponentModel;
using System.Windows;

namespace Flex.UiWpfFramework.Utils
{
    public static class VisualStudio
    {
        public static bool IsDesignTime => DesignerProperties.GetIsInDesignMode(new DependencyObject());
    }
}
