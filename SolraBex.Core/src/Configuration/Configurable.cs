/*
 * Holds one named configuration value whose identity is taken from an expression naming the field
 * that stores it. Reading Value asks ConfigurableManager whether its version has moved since the
 * last refresh and, only then, recomputes the cached value: a manager-supplied value wins, then
 * the lazy default, then the plain default. The constructor derives Key from the expression text,
 * the data-store key from declaring type and member name, and options from a field attribute,
 * falling back to a class attribute and then TestOnly, before handing Key to the manager for
 * verification.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace SolraBex.Configuration
{
    public class Configurable<T> : IConfigurable
    {
        private Lazy<string>              _dataStoreKey;
        /// <summary>
        /// Version seen at the last refresh; starts at the manager's invalid marker.
        /// </summary>
        private int                       _lastVersion;
        private MemberExpression          _member;
        private ConfigurationSource       _source;
        private T                         _value;

        public Configurable(Expression<Func<Configurable<T>>> member, T defaultValue, params string[] usage) :
            this(member, usage)
        {
            DefaultValue = defaultValue;
        }
        public Configurable(Expression<Func<Configurable<T>>> member, Lazy<T> lazyValue, params string[] usage) :
            this(member, usage)
        {
            LazyValue = lazyValue;
        }
        private Configurable(Expression<Func<Configurable<T>>> member, string[] usage = null)
        {
            _lastVersion = ConfigurableManager.InvalidVersion;
            // The body must be a field or property access, otherwise _member is null and the Key
            // assignment below throws NullReferenceException.
            _member      = (member.Body as MemberExpression);
            // Type simple name, separator, member name, e.g. ClientInfo plus separator plus
            // AgentName; PublicationOnly lets racing threads compute it but all keep the first
            // result.
            _dataStoreKey = new Lazy<string>(delegate()
            {
                return ValueNameSpace.Name + Platform.Environment.DataStoreKeySeparator + ValueName;
            },LazyThreadSafetyMode.PublicationOnly);
            Key          = _member.ToString();
            Usage        = usage?.Length > 0 ? usage : null; // no usage lines given: null, so the export writes none
            var attribs = _member.Member.GetCustomAttributes(typeof(ConfigurableOptionsAttribute), false).ToArray();
            
            Options      = ToOptions(attribs);
            // The field attribute takes precedence; the declaring class's attribute is consulted
            // only when the field has none.
            if (Options == ConfigurableOption.None)
            {
                attribs = _member.Member.DeclaringType.GetTypeInfo().GetCustomAttributes(typeof(ConfigurableOptionsAttribute), false).ToArray();                
                Options = ToOptions(attribs);
            }
            if (Options == ConfigurableOption.None)
            {
                Options = ConfigurableOption.TestOnly;
            }
            ConfigurableManager.VerifyConfigurable(Key);
        }
        public string    DataStoreKey{get{return _dataStoreKey.Value;}}
        public T         DefaultValue { get; private set; }
        /// <summary>
        /// A null Value becomes an explicit JSON null token; anything else is serialized through
        /// JToken.FromObject, and reading Value may trigger a refresh first.
        /// </summary>
        public JToken    JsonValue
        {
            get
            {
                if (Value == null)
                    return new JValue((object)null);
                else
                    return JToken.FromObject(Value);
            }
        }
        public string    Key { get; private set; }
        public Lazy<T>   LazyValue { get; private set; }
        public ConfigurableOption Options { get; private set; }
        public string[]  Usage { get; private set; }
        public T         Value
        {
            get
            {
                int version;
                // The refresh happens only when the manager reports a newer version, after which
                // the new version is stored so later reads reuse _value.
                if (ConfigurableManager.IsVersionUpdated(_lastVersion, out version))
                {
                    UpdateValue();
                    _lastVersion = version;
                }
                return _value;
            }
        }
        public string    ValueName
        {
            get
            {
                if (_member == null)
                    return null;
                return _member.Member.Name;
            }
        }
        public Type      ValueNameSpace
        {
            get
            {
                if (_member == null)
                    return null;
                return _member.Member.DeclaringType;
            }
        }

        private ConfigurableOption ToOptions(object[] attribs)
        {
            var result = ConfigurableOption.None;

            // Only a single attribute is honored; none found yields None so the caller can fall
            // back.
            if (attribs != null && attribs.Count() == 1)
            {
                result = (attribs[0] as ConfigurableOptionsAttribute).Options;
            }
            return result;
        }
        /// <summary>
        /// Precedence is manager value, then LazyValue, then DefaultValue.
        /// </summary>
        private void UpdateValue()
        {
            var configValue = ConfigurableManager.GetValue(this);
            
            if (configValue != null)
            {
                // The manager's raw value is converted to T and its source recorded.
                _value  = configValue.AsType<T>();
                _source = configValue.Source;
            }
            else if (LazyValue != null)
            {
                // Lazy computes this once, so later refreshes reuse the same result.
                _value   = LazyValue.Value;
            }
            else
            {
                _value = DefaultValue; 
            }
        }
    }
}
