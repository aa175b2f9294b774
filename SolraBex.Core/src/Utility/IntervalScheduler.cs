/*
 * Runs registered actions repeatedly, each on its own SchedulerTimer whose interval comes from a
 * Configurable<TimeSpan> key. Actions can be registered before or after Start; if the scheduler is
 * already running, a new action's timer starts at once. After each elapse the action runs, then
 * the timer is reset and the interval re-read, so a changed setting applies from the next cycle.
 * Stop halts the timers but keeps the registrations, and a later Start builds fresh timers for all
 * of them.
 */
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using Platform.Utility;
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Threading;

namespace SolraBex.Utility
{
    public class IntervalScheduler
    {
        /// <summary>
        /// Keyed by the configurable itself; Dictionary.Add throws on a duplicate, so one
        /// configurable can drive only one action.
        /// </summary>
        private Dictionary<Configurable<TimeSpan>, ScheduledAction> _actions = new Dictionary<Configurable<TimeSpan>, ScheduledAction>();
        private IScheduler _scheduler;

        public IntervalScheduler()
        {
            _scheduler = new EventLoopScheduler();
        }

        public bool IsRunning { get; private set; }

        public void Register(Configurable<TimeSpan> key, Action action, bool runNow = true)
        {
            var scheduledAction = new ScheduledAction(action);            
            _actions.Add(key, scheduledAction);
            if (IsRunning)
            {
                StartAction(key, scheduledAction);
            }
            // With runNow the action also runs once synchronously on the caller's thread, after
            // any timer has been started.
            if (runNow)
            {
                action();
            }
        }

        public void Start()
        {
            // Calling Start twice does nothing the second time; IsRunning is set only after every
            // timer has been created.
            if (!IsRunning)
            {
                foreach (var item in _actions)
                {
                    StartAction(item.Key, item.Value);
                }
                this.IsRunning = true;
            }
        }

        public void Stop()
        {
            if (IsRunning)
            {
                foreach (var item in _actions.Values)
                {
                    item.Timer.Stop();
                }
                IsRunning = false;
            }
        }

        private void StartAction(Configurable<TimeSpan> configurable, ScheduledAction scheduledAction)
        {
            // A failure while creating or starting the timer is logged and swallowed, leaving that
            // action unscheduled.
            try
            {
                scheduledAction.Timer = new SchedulerTimer();
                scheduledAction.Timer.Interval = configurable.Value;
                scheduledAction.Timer.IntervalElapsed += delegate
                {
                    scheduledAction.Action();
                    scheduledAction.Timer.Reset();
                    // Re-reading after Reset lets a remote change to the interval take effect for
                    // the next wait.
                    scheduledAction.Timer.Interval = configurable.Value;
                };
                scheduledAction.Timer.Start();
            }
            catch (Exception ex)
            {
                _log.Event(LogEvents.TimerError, ex);
            }
        }

        private class ScheduledAction
        {
            public ScheduledAction(Action action)
            {
                this.Action = action;
            }
            public Action Action { get; private set; }
            public SchedulerTimer Timer { get; set; }
        }
        
        private static Logger _log = LogManager.GetLogger(typeof(IntervalScheduler));
        private static class LogEvents
        {
            public static LogEventTemplate TimerError = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "TimerError"
            }.Build();
        }
    }
}
