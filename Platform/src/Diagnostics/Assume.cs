using System.Collections.Generic;
using System.Diagnostics;

namespace Platform.Diagnostics
{
    /// <summary>
    /// Soft checks: each returns whether its rule holds and only traces a broken one, so callers
    /// branch on the result instead of catching.
    /// </summary>
    public static class Assume
    {
        public static bool IsNotNull(object value)
        {
            return Holds(value != null, "value is null");
        }

        public static bool IsNotNullOrEmpty(string value, string message)
        {
            return Holds(!string.IsNullOrEmpty(value), message);
        }

        public static bool AreEqual<T>(T expected, T actual, string message)
        {
            return Holds(EqualityComparer<T>.Default.Equals(expected, actual), message);
        }

        private static bool Holds(bool condition, string message)
        {
            if (!condition)
            {
                Trace.TraceWarning("Assumption failed: " + message);
            }

            return condition;
        }
    }
}
