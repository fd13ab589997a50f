// Stands in for Infragistics' XamTilesControl (assembly InfragisticsWPF4.Tiles.v12.1): shows its Tiles one above
// the other, sharing the height, and saves/loads their layout (order and visibility) as a string.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Infragistics.Windows.Tiles
{
    public class XamTilesControl : ItemsControl
    {
        public XamTilesControl()
        {
            var panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.ColumnsProperty, 1);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }

        /// <summary>The tiles in order, each as "Name,Visibility", separated by ';'.</summary>
        public string SaveLayout()
        {
            return string.Join(";", Items.OfType<Tile>().Select(t => t.Name + "," + t.Visibility));
        }

        /// <summary>Puts the named tiles in the saved order, ahead of the others, and restores their visibility.</summary>
        public void LoadLayout(string layout)
        {
            var index = 0;
            foreach (var entry in layout.Split(';'))
            {
                var parts = entry.Split(',');
                var tile = Items.OfType<Tile>().FirstOrDefault(t => t.Name == parts[0]);
                if (tile == null || parts.Length != 2) continue;

                if (Items.IndexOf(tile) != index)
                {
                    Items.Remove(tile);
                    Items.Insert(index, tile);
                }
                index++;

                if (Enum.TryParse(parts[1], out Visibility visibility))
                    tile.Visibility = visibility;
            }
        }
    }
}
