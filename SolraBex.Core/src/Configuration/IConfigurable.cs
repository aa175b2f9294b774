/*
 * Describes what each configurable item exposes: its keys, its current value as JSON, its
 * ConfigurableOption flags, usage strings, and a value name paired with a Type.
 */
#region

using System;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

#endregion

namespace SolraBex.Configuration
{
    public interface IConfigurable
    {
        string DataStoreKey { get; }
        JToken JsonValue { get; }
        string Key { get; }
        ConfigurableOption Options { get; }
        string[] Usage { get; }
        string ValueName { get; }
        Type ValueNameSpace { get; }
    }
}
