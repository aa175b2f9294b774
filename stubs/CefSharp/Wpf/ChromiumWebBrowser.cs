// Stand-in for CefSharp.Wpf's ChromiumWebBrowser (embedded Chromium, not served here): a WPF
// control that shows the address it is asked to load and reports the frame as loaded. It runs no
// script.
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public void Load(string url)
        {
            Content = url;
            // Raised once the caller's current work is done, as a real load ends later.
            Dispatcher.BeginInvoke(new Action(() => FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs())), DispatcherPriority.Background);
        }

        /// <summary>No script runs, so nothing ever calls the object.</summary>
        public void RegisterJsObject(string name, object obj)
        {
        }

        /// <summary>No page is rendered, so there is nothing to zoom.</summary>
        public void SetZoomLevel(double zoomLevel)
        {
        }
    }
}
