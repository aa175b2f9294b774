/*
 * Sends page popups to the system's default handler instead of opening a new Chromium window.
 */
using CefSharp;
using System;
using System.Diagnostics;

namespace SolraBex.ViewModels.Promotions
{
    public class ExternalBrowserPopupHandler : ILifeSpanHandler
    {
        // Don't need to implement this https://github.com/cefsharp/CefSharp/issues/1424
        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browser)
        {
        }

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browser, string url, ref int x, ref int y, ref int width, ref int height)
        {
            Uri uri;
            // Only absolute http or https addresses are started, so other schemes such as file or
            // javascript are dropped.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.AbsoluteUri);
            }
            // Returning true cancels the popup in every case, including rejected addresses.
            return true;
        }
    }
}
