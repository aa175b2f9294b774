/*
 * Prints every bus item to the platform console on a new thread; on error it prints the exception
 * with the local time, and completion prints nothing.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;

using Platform.Utility;

namespace SolraBex.Diagnostics.Logging.Backends
{
    public static class ConsoleLogger
    {
        public static void Start(IObservable<object> bus)
        {
            bus.ObserveOn(NewThreadScheduler.Default)
               .Subscribe(
                   onNext: o => Platform.Utility.Console.WriteLine(o.ToString()),
                   onError: ex => Platform.Utility.Console.WriteLine(string.Format("*** LogStream closing *** {1} OnError: {0}", ex, DateTimeOffset.Now)));
        }
    }
}
