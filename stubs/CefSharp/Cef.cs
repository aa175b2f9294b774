// Stand-in for CefSharp (embedded Chromium, not served here): a plain replacement with only the
// members the program calls. It starts no browser process and renders no page.
using System;

namespace CefSharp
{
    public class CefSettings
    {
    }

    public static class Cef
    {
        /// <summary>There is no browser process to start, so initialisation always succeeds.</summary>
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        /// <summary>There is no cookie store to set; the cookie is accepted and dropped.</summary>
        public static bool SetCookie(string url, string name, string value, string domain, string path, bool secure, bool httponly, bool has_expires, DateTime expires)
        {
            return true;
        }
    }

    public interface IWebBrowser
    {
    }

    /// <summary>The two-member life span handler: the browser asks it before a popup opens.</summary>
    public interface ILifeSpanHandler
    {
        void OnBeforeClose(IWebBrowser browser);

        bool OnBeforePopup(IWebBrowser browser, string url, ref int x, ref int y, ref int width, ref int height);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
    }
}
