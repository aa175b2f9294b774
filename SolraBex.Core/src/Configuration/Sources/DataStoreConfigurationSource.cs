/*
 * Reads and writes configuration through an IDataStore, using each item's DataStoreKey. The
 * instance SetValue raises UpdateConfiguration after writing; the static helpers work on a given
 * store directly and raise nothing.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;
using Platform.Diagnostics;
using Platform.Storage;

namespace SolraBex.Configuration.Sources
{
    public class DataStoreConfigurationSource : ConfigurationSource, ConfigurationTarget
    {
        public override Action UpdateConfiguration { get; set; }

        private IDataStore _dataStore;

        public DataStoreConfigurationSource(string name, IDataStore dataStore)
            : base(name, ConfigurableOption.UserOnly)
        {
            _dataStore = Require.IsNotNull(dataStore, "dataStore");
        }

        public static object GetValue(IDataStore store, IConfigurable item)
        {
            return store.GetValue(item.DataStoreKey);
        }

        public static void SetValue(IDataStore store, IConfigurable item, JToken value)
        {
            // Flattens the token to a string first; for example, a JValue 30 is stored as "30".
            var overrideString = value.ToObject<string>();
            store.SetValue(item.DataStoreKey, overrideString);
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            // A missing key, or anything stored that is not a string, yields null here.
            var value = _dataStore.GetValue(item.DataStoreKey) as string;
            if (value == null)
            {
                return null;
            }

            return new ConfigurationValue(this, new JValue(value));
        }

        public void SetValue(IConfigurable item, JToken value)
        {
            // Stores the token itself, whereas the static SetValue converts it to a string first.
            _dataStore.SetValue(item.DataStoreKey, value);

            if (UpdateConfiguration != null)
            {
                UpdateConfiguration();
            }
        }
    }
}
