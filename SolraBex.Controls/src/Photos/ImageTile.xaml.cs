/*
 * Holds an image tile's size and its image as dependency properties for bindings and styles to
 * set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolraBex.Photos
{
    public partial class ImageTile : UserControl
    {
        public static readonly DependencyProperty _imageTileSize =
            DependencyProperty.Register("ImageTileSize",
                typeof (double), typeof (ImageTile));

        /// <summary>
        /// Despite the name, this holds an ImageSource, so code must assign an image object rather
        /// than a path string. It is null until set.
        /// </summary>
        public static readonly DependencyProperty _imageToLoadPath =
            DependencyProperty.Register("ImageToLoadPath",
                typeof (ImageSource), typeof (ImageTile));

        public ImageTile()
        {
            InitializeComponent();
        }

        public double ImageTileSize
        {
            get { return (double) GetValue(_imageTileSize); }
            set { SetValue(_imageTileSize, value); }
        }

        public ImageSource ImageToLoadPath
        {
            get { return (ImageSource) GetValue(_imageToLoadPath); }
            set { SetValue(_imageToLoadPath, value); }
        }
    }
}
