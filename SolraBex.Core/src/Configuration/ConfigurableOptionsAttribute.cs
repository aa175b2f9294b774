/*
 * Attaches options to a field, or to a class as the fallback for its fields, which Configurable
 * reads at construction.
 */
using System;

namespace SolraBex.Configuration
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class ConfigurableOptionsAttribute : Attribute
    {
        public ConfigurableOptionsAttribute(ConfigurableOption options)
        {
            Options = options;        
        }

        public ConfigurableOption Options { get; private set;}
    }
}
