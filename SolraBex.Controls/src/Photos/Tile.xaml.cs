/*
 * Holds a tile's look as four dependency properties for bindings and styles to set: whether an
 * arrow and an indent show, a background brush and a size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolraBex.Photos
{
    public partial class Tile : UserControl
    {
        /// <summary>
        /// Both flags register without metadata, so they start false and the arrow and indent are
        /// off until set.
        /// </summary>
        public static readonly DependencyProperty _showTileArrow =
            DependencyProperty.Register("ShowTileArrow",
                typeof (bool), typeof (Tile));

        public static readonly DependencyProperty _showTileIndent =
            DependencyProperty.Register("ShowTileIndent",
                typeof (bool), typeof (Tile));

        /// <summary>
        /// A Brush with no default, so it reads null until set.
        /// </summary>
        public static readonly DependencyProperty _tileBackgroundBrush =
            DependencyProperty.Register("TileBackgroundBrush",
                typeof (Brush), typeof (Tile));

        /// <summary>
        /// A double with no metadata, so it reads 0.0 when not set.
        /// </summary>
        public static readonly DependencyProperty _tileSize =
            DependencyProperty.Register("TileSize",
                typeof (double), typeof (Tile));

        public Tile()
        {
            InitializeComponent();
        }

        public bool ShowTileArrow
        {
            get { return (bool) GetValue(_showTileArrow); }
            set { SetValue(_showTileArrow, value); }
        }

        public bool ShowTileIndent
        {
            get { return (bool) GetValue(_showTileIndent); }

            set { SetValue(_showTileIndent, value); }
        }

        public Brush TileBackgroundBrush
        {
            get { return (Brush) GetValue(_tileBackgroundBrush); }

            set { SetValue(_tileBackgroundBrush, value); }
        }

        public double TileSize
        {
            get { return (double) GetValue(_tileSize); }

            set { SetValue(_tileSize, value); }
        }
    }
}
