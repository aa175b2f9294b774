/*
 * Hosts a promotions web page in an embedded Chromium browser and tracks its progress as a
 * PromotionState the view can observe. The constructor registers a script-callable object, starts
 * a five-second timer, then fetches site cookies asynchronously, installs them for the URL and
 * loads the page. Script calls campaignReady to stop the timer, or close and complete to change
 * the state. If the timer fires first, a failure metric is logged and the state becomes Closed.
 * Frame loads apply a DPI-based zoom and move the state from None to Launched.
 */
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Services;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Authentication.Panda.Types;
using CefSharp;
using CefSharp.Wpf;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SolraBex.ViewModels.Promotions
{
    public class PromotionsViewModel : ReactiveObject
    {
        /// <summary>
        /// Exposed to page script as PhotosClient, and the lowercase method names are the ones the
        /// script calls.
        /// </summary>
        public class CallbackObjectForJs
        {
            PromotionsViewModel _promotionsVM;

            public CallbackObjectForJs(PromotionsViewModel promotions)
            {
                _promotionsVM = promotions;
            }

            public void campaignReady()
            {
                // The page reports it loaded in time, so the five-second close timeout is
                // cancelled.
                _promotionsVM.StopAndDisposeTimer();
            }

            public void close()
            {
                // Script callbacks arrive off the UI thread, so the state change is invoked on the
                // dispatcher, which blocks until it runs.
                Application.Current.Dispatcher.Invoke(new Action(_promotionsVM.CloseBrowser));
            }

            public void complete()
            {
                // Called from script outside the UI thread, marshalled like close().
                Application.Current.Dispatcher.Invoke(new Action(_promotionsVM.FinishedSelection));
            }
        }

        /// <summary>
        /// None until the first frame finishes loading, then Launched, while Complete and Closed
        /// are set by script or by the timeout.
        /// </summary>
        public enum PromotionStates
        {
            None = 0,
            Launched,
            Complete,
            Closed
        }

        /// <summary>
        /// Set to null by StopAndDisposeTimer, which is how later stop calls know the timer is
        /// already gone.
        /// </summary>
        private SchedulerTimer _ftueKillTimer;
        private PromotionStates _promotionState;
        private readonly int _standardDpiValue = 96;
        private WebSiteCookieResponse[] cookies;

        /// <summary>
        /// Deadline for the page to call campaignReady before the browser state is set to Closed.
        /// </summary>
        private TimeSpan ftueCloseIfCampaignNotReadyWithinTime = TimeSpan.FromSeconds(5);

        public PromotionsViewModel(string url, PandaAuthenticationService loginService, string region, CancellationToken cancellationToken)
        {
            Cef.Initialize(new CefSettings());
            RefreshToken refreshToken = new RefreshToken(UserInfo.RefreshToken.Value);
            Browser = new ChromiumWebBrowser();
            Browser.RegisterJsObject("PhotosClient", new CallbackObjectForJs(this));

            _ftueKillTimer = new SchedulerTimer();
            _ftueKillTimer.Interval = ftueCloseIfCampaignNotReadyWithinTime;
            _ftueKillTimer.Start();
            _ftueKillTimer.IntervalElapsed += _ftueKillTimer_IntervalElapsed;

            /* Get WebSite cookies */
            var response = loginService.GetWebSiteCookiesAsync(UserInfo.AuthCountry, cancellationToken);
            // The continuation runs on the synchronization context captured here, so the browser
            // is configured on the constructing thread. Result rethrows if the cookie request
            // faulted, which skips the load.
            response.ContinueWith((completedResponse) =>
            {
                cookies = completedResponse.Result;
                foreach (var cookie in cookies)
                {
                    // Cookies are set for the url before Load so the first request already carries
                    // them.
                    Cef.SetCookie(url, cookie.Name, cookie.Value, cookie.Domain, cookie.Path, cookie.Secure,
                    cookie.HttpOnly, true, cookie.Expires);
                }

                Browser.LifeSpanHandler = new ExternalBrowserPopupHandler();
                Browser.Load(url);
                Browser.FrameLoadEnd += Browser_FrameLoadEnd;
            }
            , TaskScheduler.FromCurrentSynchronizationContext());
        }

        public ChromiumWebBrowser Browser { get; private set; }

        /// <summary>
        /// Maps screen DPI to a Chromium zoom level, one step per 48 DPI above 96: 144 gives 1, 120
        /// gives 0.5, and 96 or below gives 0.
        /// </summary>
        public double ComputedZoomValue
        {
            get
            {
                if (DpiValue <= _standardDpiValue)
                    return 0;

                return (DpiValue - _standardDpiValue) / 48;
            }
            private set
            {
            }
        }

        /// <summary>
        /// Set by the view and read only when a frame finishes loading.
        /// </summary>
        public double DpiValue { get; set; }

        public PromotionStates PromotionState
        {
            get { return _promotionState; }
            private set { this.RaiseAndSetIfChanged(ref _promotionState, value); }
        }

        public void CloseBrowser()
        {
            PromotionState = PromotionStates.Closed;
        }

        public void FinishedSelection()
        {
            PromotionState = PromotionStates.Complete;
        }

        /// <summary>
        /// Safe to call twice, even from the script and timer threads at once: only the call that
        /// takes the timer out of the field stops it, so a late campaignReady after a timeout does
        /// nothing.
        /// </summary>
        public void StopAndDisposeTimer()
        {
            SchedulerTimer timer = Interlocked.Exchange(ref _ftueKillTimer, null);
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        private void _ftueKillTimer_IntervalElapsed(object sender, EventArgs e)
        {
            StopAndDisposeTimer();
            var metricTemplate = new MetricTemplate.Builder() { Name = "Splash", Level = Level.Info }.Build();
            IDictionary<string, object> counters = new Dictionary<string, object>() { { "CampaignReadyFailed", 1 } };
            // Records one CampaignReadyFailed count under the Splash metric before closing.
            LogManager.GetLogger(typeof(PromotionsViewModel)).HealthMetric<string>(metricTemplate, counters);
            CloseBrowser();
        }

        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Runs for each frame that finishes loading, so the zoom is reapplied every time, and
            // zero leaves the default level untouched.
            if (ComputedZoomValue > 0)
                Browser.SetZoomLevel(ComputedZoomValue);

            // Moving only from None keeps a later frame load from undoing Complete or Closed.
            if (PromotionState == PromotionStates.None)
                PromotionState = PromotionStates.Launched;
        }
    }
}
