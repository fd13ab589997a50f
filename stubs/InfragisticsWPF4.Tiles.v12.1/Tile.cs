// Stands in for Infragistics' Tile (assembly InfragisticsWPF4.Tiles.v12.1): one tile of a XamTilesControl,
// its Header above its Content, which fills the rest of the tile.
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.Tiles
{
    public class Tile : HeaderedContentControl
    {
        public Tile()
        {
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(DockPanel.DockProperty, Dock.Top);

            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(header);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(Tile)) { VisualTree = panel };
        }
    }
}
