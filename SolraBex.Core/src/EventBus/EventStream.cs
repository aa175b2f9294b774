using System;
using System.Reactive.Subjects;

namespace SolraBex.EventBus
{
    /// <summary>
    /// The program's one log bus. Loggers and roll commands go in through Observer; the logging
    /// backends read everything back from Instance. OnCompleted ends the bus, and the backends then
    /// flush and close their files.
    /// </summary>
    public static class EventStream
    {
        private static readonly ISubject<object> Bus = Subject.Synchronize(new Subject<object>());

        public static IObservable<object> Instance => Bus;

        public static IObserver<object> Observer => Bus;
    }
}
