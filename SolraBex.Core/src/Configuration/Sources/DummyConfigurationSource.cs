/*
 * A test-only source and target that holds nothing: GetValue always returns null, and SetValue
 * discards the value without raising UpdateConfiguration.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration.Sources
{
    public class DummyConfigurationSource : ConfigurationSource, ConfigurationTarget
    {
        public override Action UpdateConfiguration { get; set; }

        public DummyConfigurationSource()
            : base("DummySource", ConfigurableOption.TestOnly)
        {
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            return null;
        }

        public void SetValue(IConfigurable item, JToken value)
        {
        }
    }
}
