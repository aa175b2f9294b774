/*
 * Shows a vector icon from a resource dictionary as a canvas background. Setting AssetFilePath to
 * a non-null value merges that dictionary into the control's resources, then resolves
 * ResourceIconName through DynamicResourceConverter. ResourceIconName therefore has to be set
 * before AssetFilePath; changing it alone triggers nothing. The result is painted through a
 * VisualBrush stretched over myCanvas.
 */
namespace SolraBex.Graphics
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Reactive.Linq;
    using ReactiveUI;

    /// <summary>
    /// Interaction logic for SVGImage.xaml
    /// </summary>
    public partial class SVGImage : UserControl
    {
        /// <summary>
        /// The change callback ignores null, so clearing the path leaves the earlier icon and
        /// merged dictionary in place.
        /// </summary>
        public static DependencyProperty _assetFilePath = DependencyProperty.Register("AssetFilePath", typeof(string), typeof(SVGImage),
            new PropertyMetadata(null, (ctrl, e) => { if (e.NewValue != null) ((SVGImage)ctrl).LoadSVG((string)e.NewValue); }));
        public static DependencyProperty _resourceIconName = DependencyProperty.Register("ResourceIconName", typeof(string), typeof(SVGImage));

        public string AssetFilePath
        {
            get { return (string)GetValue(_assetFilePath); }
            set { SetValue(_assetFilePath, value); }
        }

        public string ResourceIconName
        {
            get { return (string)GetValue(_resourceIconName); }
            set { SetValue(_resourceIconName, value); }
        }

        public SVGImage()
        {
            InitializeComponent();
        }

        private void LoadResourceDictionary(string filePath)
        {
            Uri oUri = new Uri(filePath, UriKind.RelativeOrAbsolute);
            
            // Each load adds one more merged dictionary and keeps the earlier ones; for duplicate
            // keys, the dictionary added last wins.
            this.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = oUri });
        }

        private void LoadSVG(string assetFilePath)
        {
            LoadResourceDictionary(assetFilePath);

            var vargs = new object[] { this, this.ResourceIconName };
            DynamicResourceConverter converter = new DynamicResourceConverter();

            // The converter receives this control and the icon name as its two values, with a null
            // target type, parameter and culture.
            object result = converter.Convert(vargs, null, null, null);

            VisualBrush visual = new VisualBrush();
            visual.Stretch = Stretch.Fill;
            // If the result is not a Canvas, `as` yields null and the brush draws nothing.
            visual.Visual = result as Canvas;

            myCanvas.Background = visual;
        }
    }
}
