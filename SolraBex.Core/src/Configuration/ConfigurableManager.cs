/*
 * Keeps a stack of configuration scopes, each holding an ordered list of sources, and resolves
 * each configurable item against the current scope's sources from newest to oldest. Initialize
 * pushes a scope that starts with a copy of the outer scope's sources. AddSource, which needs a
 * scope pushed first, puts a source at the front and wires its change callback. Disposing the
 * scope disposes only the sources added inside it and pops back to the outer scope. Version is a
 * change counter that only ever goes up; consumers poll it through IsVersionUpdated.
 * ExportConfigurables separately reflects over assemblies and writes matching public static
 * configurable fields to a JSON file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SolraBex.Configuration
{
    public static class ConfigurableManager
    {
        /// <summary>
        /// Version is only ever incremented, so a caller that stores this value as its last-seen
        /// version is sure to get true from its next IsVersionUpdated call; with Version 4 it is 3.
        /// </summary>
        public static int InvalidVersion { get { return Version - 1; } }
        /// <summary>
        /// Set from the verifyKeys argument whenever a scope is created; Dispose sets it to false
        /// rather than back to the outer scope's setting.
        /// </summary>
        public static bool IsVerifyingKeys { get; private set; }
        /// <summary>
        /// Starts at 0 and goes up by one on each accepted UpdateConfigurables call and on each
        /// scope Dispose.
        /// </summary>
        public static int Version { get; private set; }

        public static void AddSource(ConfigurationSource source)
        {
            // Initialize must have run first, because the Empty root scope cannot take sources.
            Platform.Diagnostics.Require.AreNotEqual(_scope, SourceScope.Empty, "_scope", "not initialized");

            // The duplicate-name check runs only while keys are verified; string.Equals compares
            // ordinally and is case-sensitive.
            if (IsVerifyingKeys && _scope.Sources.Find(s => s.Name.Equals(source.Name)) != null)
            {
                throw new InvalidOperationException("AddSource() duplicate Name=" + source.Name);
            }

            // Putting the source at index 0 gives it precedence: if A and then B are added with
            // overlapping options, GetValue asks B first and falls back to A only when B returns
            // null.
            _scope.Sources.Insert(0, source);

            // The callback captures the current scope, so a source left over from this scope
            // throws from UpdateConfigurables once this scope is gone.
            var scope = _scope;
            source.UpdateConfiguration = () => { UpdateConfigurables(scope); };
            // Blocks until the source's initialization finishes; a faulted task surfaces here as
            // an AggregateException.
            source.InitTask.Wait();

            // Bumps Version so that pollers reread their values once the new source is ready.
            UpdateConfigurables(_scope);
        }

        /// <summary>
        /// Export the configuration under the given Option group to the specified <paramref name="path"/>.
        /// </summary>
        /// <param name="option">The value of the specified Option is used to select the matching configuration variables.</param>
        /// <param name="path">Output file path including the target file name.</param>
        /// <param name="headers">Optional headers for usage comments</param>
        public async static System.Threading.Tasks.Task ExportConfigurables(IEnumerable<AssemblyName> assemblyNames, ConfigurableOption option, string path, string[] headers = null)
        {
            // JObject.Add throws on a property name that is already present, so keys must be
            // unique across every exported assembly, and none may collide with "__usage__" or with
            // another key plus that suffix.
            var result = new JObject();

            if (headers != null)
            {
                result.Add("__usage__", new JArray(headers));
            }

            foreach (var assemblyName in assemblyNames)
            {
                Assembly assembly = null;
                try
                {
                    assembly = Assembly.Load(assemblyName);
                }
                catch (Exception)
                {
                    // if we ask for a non-existant assembly, just keep going. not an error.
                    continue;
                }

                foreach (var type in GetTypesByAttribute(assembly, typeof(ConfigurableOptionsAttribute)))
                {
                    // Fields of any visibility are enumerated, so the filter keeps only public
                    // static ones, whose values can be read with a null target.
                    var fields = from f in type.GetRuntimeFields()
                            where (f.Attributes.HasFlag(FieldAttributes.Public))
                            where (f.Attributes.HasFlag(FieldAttributes.Static))
                            select f;

                    foreach (var item in fields)
                    {
                        var value = item.GetValue(null);
                        var config = value as IConfigurable;

                        /* must also check any option bit(s) specified match */
                        if (null != config && (config.Options & option) != 0)
                        {
                            // Usage text is stored under a sibling property named Key +
                            // "__usage__" rather than nested inside the value.
                            result.Add(config.Key, config.JsonValue);
                            {
                                if (config.Usage != null)
                                    result.Add(config.Key + "__usage__", new JArray(config.Usage));
                            }
                        }
                    }
                }
            }

            var nativeFilePath = System.IO.Path.GetDirectoryName(path);
            var folder = await FileSystem.Current.GetFolderFromPathAsync(nativeFilePath);

            var nativeFile = System.IO.Path.GetFileName(path);
            // ReplaceExisting overwrites an earlier export at the same path.
            var file = await folder.CreateFileAsync(nativeFile, CreationCollisionOption.ReplaceExisting);

            using (var outfile = await file.OpenAsync(FileAccess.ReadAndWrite))
            {
                // JToken.ToString() produces indented JSON, and GetBytes writes UTF-8 without a
                // byte-order mark.
                var bytes = Encoding.UTF8.GetBytes(result.ToString());
                await outfile.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Returns null when no source's option bits overlap the item's or when every overlapping
        /// source returns null, which is always the case before Initialize.
        /// </summary>
        public static ConfigurationValue GetValue(IConfigurable item)
        {
            ConfigurationValue value = null;
            foreach (var src in _scope.Sources)
            {
                if ((src.Options & item.Options) != 0)
                {
                    value = src.GetValue(item);
                    if (value != null) { break; }
                }
            }
            return value;
        }

        /// <summary>
        /// Scopes nest: each call pushes a scope on top of the current one, and disposing the
        /// returned object pops it, so calls should be disposed in reverse order.
        /// </summary>
        public static IDisposable Initialize(Boolean verifyKeys = true)
        {
            _scope = new SourceScope(verifyKeys, _scope);
            return _scope;
        }

        /// <summary>
        /// For example, last = 3 while Version is 5 returns true with current = 5, which the caller
        /// keeps for its next check.
        /// </summary>
        public static bool IsVersionUpdated(int last, out int current)
        {
            bool hasChanged = (last != Version);
            current = Version;
            return hasChanged;
        }

        /// <summary>
        /// The key is recorded even when verification is off, so a later verifying scope still
        /// catches clashes with keys registered earlier; keys stay registered across all scopes.
        /// </summary>
        public static void VerifyConfigurable(string key)
        {
            if (IsVerifyingKeys && _keys.Contains(key))
            {
                throw new InvalidOperationException("RegisterConfigurable() Duplicate Key=" + key);
            }

            _keys.Add(key);
        }

        private static IEnumerable<Type> GetTypesByAttribute(Assembly assembly, Type attribute)
        {
            foreach (var info in assembly.DefinedTypes)
            {
                // Only attributes declared directly on the type count, because inherit is false.
                if (0 < info.GetCustomAttributes(attribute, false).Count())
                {
                    yield return info.AsType();
                }
            }
        }

        /// <summary>
        /// The cookie is the scope captured in AddSource. It is accepted if it is the current scope
        /// or any outer one: with S1 outer and S2 current, S1's sources may update, but after S2 is
        /// disposed a cookie of S2 walks S1 and then Empty and throws.
        /// </summary>
        private static void UpdateConfigurables(object cookie)
        {
            if (_scope.IsUpdateAllowed(cookie))
            {
                Version += 1;
                return;
            }

            throw new InvalidOperationException("UpdateConfigurables() called with invalid scope");
        }

        private static HashSet<string> _keys = new HashSet<string>();

        /// <summary>
        /// Scopes form a linked chain through _inner that ends at Empty.
        /// </summary>
        class SourceScope : IDisposable
        {
            /// <summary>
            /// Empty's own _inner is null, because the static field is still unassigned while Empty
            /// is being built; IsUpdateAllowed stops at Empty before reading it.
            /// </summary>
            public static SourceScope Empty = new SourceScope();
            public List<ConfigurationSource> Sources = new List<ConfigurationSource>();

            private SourceScope _inner = Empty;

            public SourceScope(Boolean verifyKeys, SourceScope inner)
            {
                _inner = inner;
                // Inherited sources keep their order behind any source later inserted at the
                // front.
                Sources.AddRange(inner.Sources);
                ConfigurableManager.IsVerifyingKeys = verifyKeys;
            }

            private SourceScope() { }

            public void Dispose()
            {
                Platform.Diagnostics.Require.AreNotEqual(this, Empty, "this", "invalid Dispose()");

                // Except compares by reference, so only the sources added in this scope are
                // detached and disposed; inherited ones stay live for the outer scope.
                foreach (ConfigurationSource src in Sources.Except(_inner.Sources))
                {
                    src.UpdateConfiguration = null;

                    IDisposable disp = src as IDisposable;
                    if (null != disp)
                    {
                        disp.Dispose();
                    }
                }

                // Bumps Version so consumers notice that the removed sources no longer supply
                // values.
                ConfigurableManager.Version += 1;
                ConfigurableManager.IsVerifyingKeys = false;
                ConfigurableManager._scope = _inner;
            }

            public bool IsUpdateAllowed(object cookie)
            {
                return this != Empty && (cookie == this || _inner.IsUpdateAllowed(cookie));
            }
        }

        static SourceScope _scope = SourceScope.Empty;
    }

    public abstract class ConfigurationSource
    {
        public ConfigurationSource(string name, ConfigurableOption options)
        {
            Name = name;
            Options = options;
            // An already-completed task makes AddSource's Wait return at once, unless a subclass
            // replaces InitTask through the protected setter.
            var t = new System.Threading.Tasks.TaskCompletionSource<object>();
            t.SetResult(null);
            InitTask = t.Task;
        }

        public abstract Action UpdateConfiguration { get; set; }

        public abstract ConfigurationValue GetValue(IConfigurable item);

        public System.Threading.Tasks.Task InitTask { get; protected set; }

        public string Name { get; private set; }

        public ConfigurableOption Options { get; private set; }
    }

    public class ConfigurationValue
    {
        public ConfigurationValue(ConfigurationSource source, JToken value)
        {
            Source = source;
            _value = value;
        }

        public T AsType<T>()
        {
            // Converts through Json.NET and throws if the token cannot be turned into T.
            return _value.ToObject<T>();
        }

        public override bool Equals(object obj)
        {
            if (null != obj) { var value = obj as ConfigurationValue; if (null != value) { return Equals(value); }; }
            return false;
        }

        public bool Equals(ConfigurationValue other)
        {
            // Two values are equal only if they come from the same source instance and their
            // tokens compare equal.
            if (null != other && Source == other.Source && _value.Equals(other._value))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Combines the same two parts that Equals compares, so equal values hash alike.
            return _value.GetHashCode() ^ Source.GetHashCode();
        }

        public ConfigurationSource Source { get; private set; }

        private readonly JToken _value;
    }
}
