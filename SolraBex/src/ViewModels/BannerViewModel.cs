/*
 * Drives a storage-quota banner from the account's polled quota state and plan flags, and lets the
 * user dismiss it. Five observable pipelines on the account each pick one banner state and call
 * UpdateBanner on the main-thread scheduler. UpdateBanner maps that state to text and visibility
 * on the bound properties and pushes it onto a history stack. Closing drops the current state and
 * shows the previous one again, or hides the banner when none is left. Nothing is shown until the
 * account has polled at least once.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows.Input;
using SolraBex.Utility;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;
using SolraBex.ViewModels.Transfer;
using SolraBex.Translations;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Model;

namespace SolraBex.ViewModels
{
    public class BannerViewModel : ReactiveUI.ReactiveObject
    {
        private readonly AccountViewModel _account;

        /// <summary>
        /// Holds each state passed to UpdateBanner with the newest on top, None included; a state
        /// that fires again while current is pushed again, so one close can step back to the same
        /// banner.
        /// </summary>
        private readonly Stack<BannerStates> _bannerHistory;
        private string _bannerText;
        /// <summary>
        /// Set the first time either near-quota banner shows and never cleared in this class, so a
        /// near-quota banner appears at most once per instance, even after the quota returns to
        /// Fine.
        /// </summary>
        private bool _hasShownNearQuotaWarning;
        private bool _isBannerVisible;
        private bool _isCloseButtonVisible;
        private ICommand _manageStorageCommand;

        public BannerViewModel(AccountViewModel account, LinkCommandFactory commandFactory)
        {
            _bannerHistory = new Stack<BannerStates>();

            _account = account;

            // A quota back to Fine hides the banner whatever the plan flags are; the unlimited-everything plan
            // matches none of the other subscriptions, so it never gets a banner.
            _account.WhenAnyValue(a => a.HasPolled, a => a.QuotaState)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(a => a.Item1 && (a.Item2 == AccountQuotaStates.Fine))
                .Subscribe(_ => UpdateBanner(BannerStates.None));

            _account.WhenAnyValue(a => a.HasPolled,
                                  a => a.QuotaState,
                                  a => a.IsUnlimitedPhotos,
                                  a => a.IsUnlimitedEverything)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Where(a => a.Item1 && (a.Item2 == AccountQuotaStates.Near) && !a.Item3 && !a.Item4)
                    .Where(_ => !_hasShownNearQuotaWarning)
                    .Subscribe(_ =>
                               {
                                   _hasShownNearQuotaWarning = true;
                                   UpdateBanner(BannerStates.LimitedNearQuota);

                                   BusinessMetrics.Fire(BusinessMetricEventName.UserSawNearQuotaBanner);
                               });

            // WhenAnyValue emits the current values on subscribing and again whenever any of the
            // four properties changes, so while the account stays Over, a plan flag change shows
            // this banner again, pushes it again and fires the metric again.
            _account.WhenAnyValue(a => a.HasPolled,
                                  a => a.QuotaState,
                                  a => a.IsUnlimitedPhotos,
                                  a => a.IsUnlimitedEverything)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Where(a => a.Item1 && (a.Item2 == AccountQuotaStates.Over) && !a.Item3 && !a.Item4)
                    .Subscribe(_ =>
                               {
                                   // Over-quota banners carry no close button and fire their
                                   // metric on every emission that passes the filter, not only the
                                   // first.
                                   UpdateBanner(BannerStates.LimitedOverQuota);

                                   BusinessMetrics.Fire(BusinessMetricEventName.UserSawOverQuotaBanner);
                               });

            // Same as the limited near case but for unlimited-photos accounts; both share one
            // flag, so whichever near banner appears first is the only one.
            _account.WhenAnyValue(a => a.HasPolled,
                                  a => a.QuotaState,
                                  a => a.IsUnlimitedPhotos,
                                  a => a.IsUnlimitedEverything)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Where(a => a.Item1 && (a.Item2 == AccountQuotaStates.Near) && a.Item3 && !a.Item4)
                    .Where(_ => !_hasShownNearQuotaWarning)
                    .Subscribe(_ =>
                    {
                        _hasShownNearQuotaWarning = true;
                        UpdateBanner(BannerStates.UnlimitedPhotosNearQuota);

                        BusinessMetrics.Fire(BusinessMetricEventName.UserSawNearQuotaBanner);
                    });

            _account.WhenAnyValue(a => a.HasPolled,
                                  a => a.QuotaState,
                                  a => a.IsUnlimitedPhotos,
                                  a => a.IsUnlimitedEverything)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Where(a => a.Item1 && (a.Item2 == AccountQuotaStates.Over) && a.Item3 && !a.Item4)
                    .Subscribe(_ =>
                    {
                        UpdateBanner(BannerStates.UnlimitedPhotosOverQuota);

                        BusinessMetrics.Fire(BusinessMetricEventName.UserSawOverQuotaBanner);
                    });

            CloseBannerCommand = new ReactiveCommand();
            // Closing runs HandleCloseEvent, which records the dismissal metric before restoring
            // the earlier banner. It runs on the main thread, as the quota subscriptions above do,
            // so the history and the bound properties change on one thread.
            CloseBannerCommand.RegisterAsyncAction(_ => HandleCloseEvent(), RxApp.MainThreadScheduler);

            // Set once here; the private setter raises no change notification.
            ManageStorageCommand = commandFactory.GetCommand(UserLink.ManageStorage);
        }

        public string BannerText
        {
            get { return _bannerText; }
            // RaiseAndSetIfChanged notifies bindings only when the value differs, so repeating the
            // same text raises nothing.
            set { this.RaiseAndSetIfChanged(ref _bannerText, value); }
        }

        public ReactiveCommand CloseBannerCommand { get; private set; }

        public bool IsBannerVisible
        {
            get { return _isBannerVisible; }
            set { this.RaiseAndSetIfChanged(ref _isBannerVisible, value); }
        }

        public bool IsCloseButtonVisible
        {
            get { return _isCloseButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref _isCloseButtonVisible, value); }
        }

        public ICommand ManageStorageCommand
        {
            get { return _manageStorageCommand; }
            private set { _manageStorageCommand = value; }
        }

        public void HandleCloseEvent()
        {
            BusinessMetrics.Fire(BusinessMetricEventName.UserClosedNearQuotaBanner);

            // Expects the shown state on top of the history, since Stack.Pop throws
            // InvalidOperationException when empty; the second Pop takes the previous state and
            // UpdateBanner pushes it back. Example: Near then Over leaves [Near, Over]; closing
            // pops both and shows Near again, leaving [Near]; closing again finds the stack empty,
            // shows None and leaves [None].
            _bannerHistory.Pop();
            BannerStates nextState = _bannerHistory.Count > 0 ? _bannerHistory.Pop() : BannerStates.None;

            UpdateBanner(nextState);
        }

        private void UpdateBanner(BannerStates bannerState)
        {
            switch (bannerState)
            {
                // None passes a null text, so BannerText keeps the last message while the banner
                // is hidden.
                case BannerStates.None:
                    UpdateBanner(bannerText: null, isBannerVisible: false, isCloseButtonVisible: false);
                    break;

                // Near-quota banners take the defaults: visible, with a close button.
                case BannerStates.LimitedNearQuota:
                    UpdateBanner(bannerText: Translate.cloud_drive_desktop_near_quota_not_unlimited);
                    break;

                case BannerStates.LimitedOverQuota:
                    UpdateBanner(bannerText: Translate.cloud_drive_desktop_over_quota_not_unlimited, isCloseButtonVisible: false);
                    break;

                case BannerStates.UnlimitedPhotosNearQuota:
                    UpdateBanner(bannerText: Translate.cloud_drive_desktop_near_quota_unlimited_photos);
                    break;

                case BannerStates.UnlimitedPhotosOverQuota:
                    UpdateBanner(bannerText: Translate.cloud_drive_desktop_over_quota_unlimited_photos, isCloseButtonVisible: false);
                    break;
            }

            // Pushed after the properties change, for every state; a value matching no case leaves
            // the screen as it is but is still recorded.
            _bannerHistory.Push(bannerState);
        }

        private void UpdateBanner(string bannerText, bool isBannerVisible = true, bool isCloseButtonVisible = true)
        {
            // Only a non-null text replaces BannerText; the visibility flags are set either way.
            if (bannerText != null)
            {
                BannerText = bannerText;
            }

            IsBannerVisible = isBannerVisible;
            IsCloseButtonVisible = isCloseButtonVisible;
        }
    }
}
