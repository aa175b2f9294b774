/*
 * Base for types that run work off the caller's thread: Dispatch queues an action on the given
 * scheduler and returns at once. By default that is a new EventLoopScheduler, whose single thread
 * runs dispatched actions one at a time in order. Null actions are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Platform.Diagnostics;

namespace SolraBex.Utility.Threading
{
    public abstract class BackgroundThread
    {
        protected BackgroundThread() : this(new EventLoopScheduler())
        {
        }

        protected BackgroundThread(IScheduler scheduler)
        {
            Scheduler = Require.IsNotNull(scheduler, "scheduler");
        }

        protected IScheduler Scheduler { get; private set; }

        protected void Dispatch(Action action)
        {
            if (null != action)
            {
                Observable.Defer(() =>
                {
                    action();

                    return Observable.Empty<object>();
                })
                .SubscribeOn(Scheduler)
                .Subscribe();
            }
        }
    }
}
