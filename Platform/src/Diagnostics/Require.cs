using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Platform.Diagnostics
{
    /// <summary>
    /// Argument guards: each throws when its rule is broken and otherwise hands the value back, so
    /// calls can be chained or assigned. The caller-info parameters name the failing call site.
    /// </summary>
    public static class Require
    {
        private static Dispatcher _allowedDispatcher;

        /// <summary>
        /// The UI dispatcher recorded by the innermost AllowDispatcher scope, or null outside one.
        /// </summary>
        public static Dispatcher AllowedDispatcher
        {
            get { return _allowedDispatcher; }
        }

        /// <summary>
        /// Records the calling thread's dispatcher as the allowed UI dispatcher until the result is
        /// disposed, which restores the one recorded before.
        /// </summary>
        public static IDisposable AllowDispatcher()
        {
            return new DispatcherScope(Dispatcher.CurrentDispatcher);
        }

        public static T IsNotNull<T>(this T value, string name = null,
            [CallerMemberName] string memberName = null, [CallerLineNumber] int line = 0, [CallerFilePath] string file = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, Describe(name, memberName, line, file));
            }

            return value;
        }

        public static T IsNotNull<T>(this T value, Expression<Func<T>> name,
            [CallerMemberName] string memberName = null, [CallerLineNumber] int line = 0, [CallerFilePath] string file = null)
        {
            return value == null ? IsNotNull(value, NameOf(name), memberName, line, file) : value;
        }

        /// <summary>
        /// Evaluates the expression, e.g. () => x, and requires its value.
        /// </summary>
        public static T IsNotNull<T>(Expression<Func<T>> value,
            [CallerMemberName] string memberName = null, [CallerLineNumber] int line = 0, [CallerFilePath] string file = null)
        {
            return IsNotNull(value.Compile()(), NameOf(value), memberName, line, file);
        }

        /// <summary>
        /// Requires a member of owner, e.g. (builder, () => builder.Service); the member is evaluated.
        /// </summary>
        public static T IsNotNull<T>(object owner, Expression<Func<T>> member,
            [CallerMemberName] string memberName = null, [CallerLineNumber] int line = 0, [CallerFilePath] string file = null)
        {
            IsNotNull(owner, "owner", memberName, line, file);
            return IsNotNull(member, memberName, line, file);
        }

        public static string IsNotNullOrEmpty(string value, string name,
            [CallerMemberName] string memberName = null, [CallerLineNumber] int line = 0, [CallerFilePath] string file = null)
        {
            if (IsNotNull(value, name, memberName, line, file).Length == 0)
            {
                throw new ArgumentException(Describe(name, memberName, line, file) + ": empty", name);
            }

            return value;
        }

        public static string IsNotNullOrEmpty(string value, Expression<Func<string>> name,
            [CallerMemberName] string memberName = null, [CallerLineNumber] int line = 0, [CallerFilePath] string file = null)
        {
            return string.IsNullOrEmpty(value) ? IsNotNullOrEmpty(value, NameOf(name), memberName, line, file) : value;
        }

        /// <summary>
        /// Returns true when the values are equal; otherwise throws ArgumentException(message, name).
        /// </summary>
        public static bool AreEqual<T>(T actual, T expected, string name, string message)
        {
            if (!EqualityComparer<T>.Default.Equals(actual, expected))
            {
                throw new ArgumentException(message, name);
            }

            return true;
        }

        /// <summary>
        /// Returns true when the values differ; otherwise throws ArgumentException(message, name).
        /// </summary>
        public static bool AreNotEqual<T>(T actual, T notExpected, string name, string message)
        {
            if (EqualityComparer<T>.Default.Equals(actual, notExpected))
            {
                throw new ArgumentException(message, name);
            }

            return true;
        }

        internal static string NameOf(LambdaExpression expression)
        {
            var member = expression.Body as MemberExpression;
            return member != null ? member.Member.Name : expression.Body.ToString();
        }

        private static string Describe(string name, string memberName, int line, string file)
        {
            return string.Format("{0} is required in {1} ({2}:{3})", name ?? "value", memberName, file, line);
        }

        private sealed class DispatcherScope : IDisposable
        {
            private readonly Dispatcher _previous = _allowedDispatcher;
            private bool _disposed;

            public DispatcherScope(Dispatcher dispatcher)
            {
                _allowedDispatcher = dispatcher;
            }

            public void Dispose()
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _allowedDispatcher = _previous;
                }
            }
        }
    }
}
