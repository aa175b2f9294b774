/*
 * Keeps configuration values in memory, keyed by the IConfigurable instance itself rather than its
 * key string, and stores each value as a string. SetValue overwrites and raises
 * UpdateConfiguration; GetValue returns null for items never set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Platform.Diagnostics;

namespace SolraBex.Configuration.Sources
{
    public class MemoryConfigurationSource : ConfigurationSource, ConfigurationTarget
    {
        public override Action UpdateConfiguration { get; set; }

        private Dictionary<IConfigurable, string> _config;

        public MemoryConfigurationSource()
            : base("MemoryConfigurationSource", ConfigurableOption.User)
        {
            _config = new Dictionary<IConfigurable, string>();
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            if (!_config.ContainsKey(item))
            {
                return null;
            }

            return new ConfigurationValue(this, new JValue(_config[item]));
        }

        public void SetValue(IConfigurable item, JToken value)
        {
            // For example, a JValue 5 is stored as "5" and read back as a string JValue.
            _config[item] = value.ToObject<string>();

            if (UpdateConfiguration != null)
            {
                UpdateConfiguration();
            }
        }
    }
}
