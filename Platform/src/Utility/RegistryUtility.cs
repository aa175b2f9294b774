/*
 * Holds three Windows helpers: registry reads and writes by a separator-joined name, a polling
 * timer that reports when too long has passed since its last reset, and a named system event that
 * lets its first creator learn when another instance starts. The registry helpers split a name
 * such as A/B/C into subkey path A\B and value name C, then open or create that subkey under the
 * given root key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using SolraBex.Diagnostics.Logging;
using Microsoft.Win32;
using Platform.Diagnostics;

namespace Platform.Utility
{
    public static class RegistryUtility
    {
        #region Public Methods And Operators

        public static object GetValue(RegistryKey key, string name)
        {
            return GetValue(key, name, Environment.DataStoreKeySeparator);
        }

        public static object GetValue(RegistryKey key, string name, string separator)
        {
            Require.IsNotNull(key, "key");
            Require.IsNotNull(name, "name");

            // Stays null when the subkey or the value is absent, so callers must treat null as not
            // found.
            object valueData = null;
            // The split path is taken only with a non-empty separator and when Require.AreEqual
            // returns true for the containment check; otherwise name is used as a value name
            // directly on key.
            if (!string.IsNullOrEmpty(separator) &&
                Require.AreEqual(name.Contains(separator), true, name, "name does not contain separator: " + separator))
            {
                string path;
                string valueName;
                InferPathAndValueName(name, separator, out path, out valueName);
                // OpenSubKey opens read-only and returns null for a missing path; the using block
                // closes the subkey handle after the read.
                using (RegistryKey pathKey = key.OpenSubKey(path))
                {
                    if (pathKey != null)
                    {
                        valueData = pathKey.GetValue(valueName);
                    }
                }
            }
            else
            {
                valueData = key.GetValue(name);
            }

            return valueData;
        }

        public static void SetValue(RegistryKey key, string name, string value)
        {
            SetValue(key, name, value, RegistryValueKind.String, Environment.DataStoreKeySeparator);
        }

        public static void SetValue(RegistryKey key, string name, object value, RegistryValueKind valueKind,
                                    string separator)
        {
            Require.IsNotNull(key, "key");
            Require.IsNotNull(name, "name");
            if (!string.IsNullOrEmpty(separator) &&
                Require.AreEqual(name.Contains(separator), true, name, "name does not contain separator: " + separator))
            {
                string path;
                string valueName;
                InferPathAndValueName(name, separator, out path, out valueName);
                // CreateSubKey opens the path writable and creates any missing levels, so writing
                // A/B/C works even when A\B does not exist yet.
                using (RegistryKey pathKey = key.CreateSubKey(path))
                {
                    if (pathKey != null)
                    {
                        pathKey.SetValue(valueName, value, valueKind);
                    }
                }
            }
            else
            {
                key.SetValue(name, value, valueKind);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Splits at the last separator. With separator / and name A/B/C the index is 3, the
        /// remaining separators in A/B become the directory separator character giving path A\B,
        /// and value name C starts one character past the index.
        /// </summary>
        private static void InferPathAndValueName(string name, string separator, out string path, out string valueName)
        {
            int separatorIndex = name.LastIndexOf(separator);
            string pathWithSeparators = name.Substring(0, separatorIndex);
            string directorySeparator = Path.DirectorySeparatorChar.ToString();
            path = pathWithSeparators.Replace(separator, directorySeparator);
            valueName = name.Substring(separatorIndex + 1);
        }

        #endregion
    }

    /// <summary>
    /// Ticks about every ten seconds and raises IntervalElapsed on each tick once the time since
    /// the last Start or Reset exceeds Interval; callers hold the event off by calling Reset
    /// sooner.
    /// </summary>
    public class SchedulerTimer : IDisposable
    {
        #region Constructors

        public SchedulerTimer()
        {
            _timer = new global::System.Timers.Timer();
            _timer.Enabled = false;
            _timer.AutoReset = false;
            _timer.Elapsed += HandleElapsed;

            // Ticks every 10001 ms; setting AutoReset to true here makes the timer repeat,
            // overriding the false set above.
            _timer.Interval = TimeSpan.FromSeconds(10).TotalMilliseconds + 1;
            _timer.AutoReset = true;
            _lastReset = DateTime.Now;
        }

        #endregion

        #region Events

        public event EventHandler IntervalElapsed;

        #endregion

        #region Properties

        /// <summary>
        /// Defaults to TimeSpan.Zero, in which case every tick after Start raises IntervalElapsed.
        /// </summary>
        public TimeSpan Interval { get; set; }

        #endregion

        #region Public Methods And Operators

        /// <summary>
        /// Restarts the measured period without touching the underlying timer, so ticks continue
        /// but the event waits another full Interval.
        /// </summary>
        public void Reset()
        {
            _lastReset = DateTime.Now;
        }

        public void Start()
        {
            if (_timer != null)
            {
                // Start also resets the period, so time that passed while stopped does not count.
                _lastReset = DateTime.Now;
                _timer.Start();
            }
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on each tick, on a thread-pool thread since no synchronizing object is set.
        /// Example: Interval 25 s, Start at 0; ticks come near 10, 20 and 30 s, and the event first
        /// fires at the 30 s tick and then on every tick until Reset. The inner timer, not this
        /// object, is passed as sender.
        /// </summary>
        private void HandleElapsed(object sender, global::System.Timers.ElapsedEventArgs e)
        {
            if (e.SignalTime - _lastReset > Interval)
            {
                if (IntervalElapsed != null)
                {
                    IntervalElapsed(sender, e);
                }
            }
        }

        #endregion

        #region Class LogEvents

        private static class LogEvents
        {
            #region Fields

            public static readonly LogEventTemplate TimerError = new LogEventTemplate.Builder
                                                                     {
                                                                         Level = Level.Error,
                                                                         Name = "TimerError"
                                                                     }.Build();

            #endregion
        }

        #endregion

        #region Fields

        private static readonly Logger _log = LogManager.GetLogger(typeof (SchedulerTimer));

        private DateTime _lastReset;
        private global::System.Timers.Timer _timer;

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }

        #endregion
    }

    public class SingleProcessService : IDisposable
    {
        #region Constants

        private const string EventName = "Amazon.CloudDrive.SingleInstanceEvent";
        private EventWaitHandle _eventWaitHandle;
        private volatile bool _isDisposed;
        private RegisteredWaitHandle _registeredWaitHandle;

        #endregion

        #region Constructors

        public SingleProcessService()
        {
            bool isNewEvent;
            _eventWaitHandle = CreateNamedEvent(out isNewEvent);
            IsPrimaryProcess = isNewEvent;

            if (IsPrimaryProcess)
            {
                // With an infinite timeout and executeOnlyOnce false, the callback runs each time
                // the event is signalled, and the auto-reset mode returns the event to unsignalled
                // so later starts can signal it again.
                _registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                    _eventWaitHandle,
                    eventSignalledCallback,
                    null,
                    Timeout.Infinite,
                    false);
            }
            else
            {
                _eventWaitHandle.Set();
            }
        }

        #endregion

        #region Events

        public event EventHandler SecondProcess;

        #endregion

        #region Properties

        public bool IsPrimaryProcess { get; private set; }

        #endregion

        #region Public Methods And Operators

        public void Dispose()
        {
            if (_isDisposed == false)
            {
                _isDisposed = true;
                if (_registeredWaitHandle != null)
                {
                    _registeredWaitHandle.Unregister(_eventWaitHandle);
                }

                if (_eventWaitHandle != null)
                {
                    _eventWaitHandle.Close();
                }
            }
        }

        #endregion

        #region Methods

        private EventWaitHandle CreateNamedEvent(out bool createdNew)
        {
            // Starts unsignalled; createdNew is true only when no event with this name existed
            // yet.
            return new EventWaitHandle(false, EventResetMode.AutoReset, EventName, out createdNew);
        }

        private void eventSignalledCallback(object state, bool timedOut)
        {
            if (SecondProcess != null)
            {
                SecondProcess(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
