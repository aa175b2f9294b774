/*
 * Declares one operation, which applies a JSON value to a configurable item.
 */
#region

using Newtonsoft.Json.Linq;

#endregion

namespace SolraBex.Configuration
{
    public interface ConfigurationTarget
    {
        void SetValue(IConfigurable item, JToken value);
    }
}
