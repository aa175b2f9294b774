/*
 * Turns a stream of transfer items into one stream of the byte counts they report, subscribing
 * each item's transfer against the network detector and running at most MaxTransfers.Value of them
 * at a time through Merge. Each item gets a one-shot end action that completion, error and
 * unsubscription all share, so the item is disposed and counted once, whichever comes first.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI;
using SolraBex.Configuration;
using SolraBex.UXModels.Transfer.Items;

namespace SolraBex.UXModels.Transfer
{
    /// <summary>
    /// Runs transfer items, at most MaxTransfers at once, and passes on the bytes they report. An
    /// item that ends is disposed and counted in TotalCompleted before its end is passed on.
    /// </summary>
    public abstract class TransferQueueModel : ReactiveObject
    {
        private readonly NetworkDetector _detector;
        private long _totalCompleted;

        protected TransferQueueModel(NetworkDetector detector)
        {
            _detector = Require.IsNotNull(detector);
        }

        public long TotalCompleted
        {
            get { return Interlocked.Read(ref _totalCompleted); }
            set { Interlocked.Exchange(ref _totalCompleted, value); }
        }

        protected abstract Configurable<int> MaxTransfers { get; }

        /// <summary>
        /// MaxTransfers.Value is read once, when this is called, so a later change to the setting
        /// does not affect a stream already set up.
        /// </summary>
        public IObservable<long> Transfer(IObservable<TransferItem> items)
        {
            return items.Select(item => Observable.Create<long>(observer =>
            {
                int ended = 0;
                Action end = () =>
                {
                    // The exchange lets end run only once. After OnCompleted, Merge also disposes
                    // the CompositeDisposable, which calls end a second time; without the guard
                    // the item would be disposed and counted twice. An item that fails or is
                    // unsubscribed is counted as well.
                    if (Interlocked.Exchange(ref ended, 1) == 0)
                    {
                        item.Dispose();
                        Interlocked.Increment(ref _totalCompleted);
                    }
                };
                var subscription = item.Transfer(_detector).Subscribe(observer.OnNext,
                    ex =>
                    {
                        end();
                        observer.OnError(ex);
                    },
                    () =>
                    {
                        end();
                        observer.OnCompleted();
                    });
                return new CompositeDisposable(subscription, Disposable.Create(end));
            })).Merge(MaxTransfers.Value);
        }

        public virtual void Reset()
        {
            TotalCompleted = 0;
        }
    }
}
